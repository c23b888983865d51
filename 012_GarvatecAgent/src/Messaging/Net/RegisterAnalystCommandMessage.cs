using System;
using System.IO;

namespace Garvatec.Messaging.Net
{
    /// <summary>
    /// Sent by a viewer on its control channel: who watches, for which repository.
    /// </summary>
    public class RegisterAnalystCommandMessage : NetworkMessage
    {
        internal RegisterAnalystCommandMessage() : base(2) { }

        public RegisterAnalystCommandMessage(Guid repositoryId, string userName) : this()
        {
            RepositoryId = repositoryId;
            UserName = userName;
        }

        public Guid RepositoryId { get; private set; }
        public string UserName { get; private set; }

        protected override void OnWrite(BinaryWriter writer)
        {
            writer.Write(RepositoryId.ToByteArray());
            WriteString(writer, UserName);
        }

        protected override void OnRead(BinaryReader reader)
        {
            RepositoryId = new Guid(reader.ReadBytes(16));
            UserName = ReadString(reader);
        }
    }
}
