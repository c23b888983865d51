using System;
using System.IO;
using Garvatec.Data;

namespace Garvatec.Messaging.Net
{
    /// <summary>
    ///     Describes the session to send to the client
    /// </summary>
    class SendSessionCommandPacket : NetworkPacket
    {
        #region Private Fields

        /// <summary>
        /// These are plain fields because OnRead passes them as out arguments, which properties
        /// cannot be.
        /// </summary>
        private Guid m_SessionId;
        private SessionCriteria m_Criteria;

        #endregion

        #region Construction and Destruction

        /// <summary>
        ///     Creates a new instance.
        /// </summary>
        public SendSessionCommandPacket()
        {
            // The parameterless constructor sets the type code and version. The (Guid, criteria)
            // overload gets them through this().
            TypeCode = NetworkPacketTypeCode.SendSession;
            Version = new Version(1, 0);
        }

        /// <summary>
        ///     Creates a new instance.
        /// </summary>
        public SendSessionCommandPacket(Guid sessionId, SessionCriteria criteria)
            : this()
        {
            SessionId = sessionId;
            Criteria = criteria;
        }

        #endregion

        #region Public Properties

        /// <summary>
        ///     The <see cref="Guid" /> that uniquely identifies the session.
        /// </summary>
        public Guid SessionId
        {
            get
            {
                return m_SessionId;
            }
            set
            {
                m_SessionId = value;
            }
        }

        /// <summary>
        ///     What criteria we should limit the result set with.
        /// </summary>
        public SessionCriteria Criteria
        {
            get
            {
                return m_Criteria;
            }
            set
            {
                m_Criteria = value;
            }
        }

        #endregion

        #region NetworkPacket Members

        /// <summary>
        ///     Writes any packet-specific data to the stream
        /// </summary>
        protected override void OnWrite(Stream stream)
        {
            // The body is the session id followed by the criteria as an int. OnRead must read them
            // in this same order.
            BinarySerializer.SerializeValue(stream, m_SessionId);
            // The enum travels as its integer value, so renumbering SessionCriteria members
            // changes what existing peers read.
            BinarySerializer.SerializeValue(stream, (int)m_Criteria);
        }

        /// <summary>
        ///     Reads any packet-specific data from the stream
        /// </summary>
        protected override void OnRead(Stream stream)
        {
            BinarySerializer.DeserializeValue(stream, out m_SessionId);
            int criteriaInt;
            BinarySerializer.DeserializeValue(stream, out criteriaInt);
            // The cast does not check the value, so an integer with no matching SessionCriteria
            // member is kept as it is.
            m_Criteria = (SessionCriteria)criteriaInt;
        }

        #endregion
    }
}
