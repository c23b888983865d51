using System.IO;

namespace Garvatec.Messaging.Net
{
    /// <summary>
    /// Asks the server for the headers of all live sessions.
    /// </summary>
    public class GetSessionHeadersCommandMessage : NetworkMessage
    {
        public GetSessionHeadersCommandMessage() : base(9) { }

        protected override void OnWrite(BinaryWriter writer) { }

        protected override void OnRead(BinaryReader reader) { }
    }
}
