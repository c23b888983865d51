using System;
using System.IO;

namespace Garvatec.Messaging.Net
{
    /// <summary>
    ///     A command to start streaming live packets.
    /// </summary>
    class PacketStreamStartCommandPacket : NetworkPacket
    {
        #region Construction and Destruction

        /// <summary>
        ///     Creates a new instance.
        /// </summary>
        public PacketStreamStartCommandPacket()
        {
            // The type code and version 1.0 are the whole packet. NetworkAgentProxy.Start sends
            // one to the analyst and one to the agent.
            TypeCode = NetworkPacketTypeCode.PacketStreamStartCommand;
            Version = new Version(1, 0);
        }

        #endregion

        #region Overrides of NetworkPacket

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
