using System.IO;

namespace Garvatec.Messaging.Net
{
    /// <summary>
    /// Sent by the server to both ends of a live view channel once they are paired.
    /// </summary>
    public class PacketStreamStartCommandMessage : NetworkMessage
    {
        public PacketStreamStartCommandMessage() : base(8) { }

        protected override void OnWrite(BinaryWriter writer) { }

        protected override void OnRead(BinaryReader reader) { }
    }
}
