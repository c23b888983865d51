using System;
using System.IO;

namespace Garvatec.Messaging.Net
{
    /// <summary>
    ///     A command used to retrieve information about all sessions.
    /// </summary>
    class GetSessionHeadersCommandPacket : NetworkPacket
    {
        #region Construction and Destruction

        /// <summary>
        ///     Creates a new instance.
        /// </summary>
        public GetSessionHeadersCommandPacket()
        {
            // The type code and version 1.0 are the whole packet. OnWrite and OnRead add no body,
            // so both sides must leave them empty.
            TypeCode = NetworkPacketTypeCode.GetSessionHeaders;
            Version = new Version(1, 0);
        }

        #endregion

        #region NetworkPacket Members

        /// <summary>
        ///     Writes any packet-specific data to the stream
        /// </summary>
        protected override void OnWrite(Stream stream)
        {
        }

        /// <summary>
        ///     Reads any packet-specific data from the stream
        /// </summary>
        protected override void OnRead(Stream stream)
        {
        }

        #endregion
    }
}
