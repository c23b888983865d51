/*
 * Sends a product, instance id, isolation flag and credentials to a push-agent environment through
 * SetConnectionContext, and returns no response. Its wire layout matches CreateSessionCommand
 * field for field: a product byte, the instance id, a boolean, the user name, then the password
 * through the Util helpers.
 */
using System;
using System.IO;
using System.Security;
using System.Threading.Tasks;
using Privobex.Agents.Connections;
using Privobex.Agents.Hosting;

#nullable enable
namespace Privobex.Agents.Commands
{
    [AgentCommand(MessageTypeCodes.SetConnectionContext)]
    internal sealed class SetConnectionContextCommand : AgentCommand, IConnectionContext
    {
        public AgentType Product { get; set; }
        public string? InstanceId { get; set; }
        public bool Isolated { get; set; }
        public string? UserName { get; set; }
        public SecureString? Password { get; set; }
        public override Task ExecuteAsync()
        {
            // Only push-agent environments accept this command; CreateSession, by contrast,
            // requires a pull-agent environment, and any other environment gets
            // NotSupportedException.
            if (this.Connection.MetaAgentEnvironment is not IMetaPushAgentEnvironment pushAgent)
                throw new NotSupportedException("SetConnectionContext command is only supported using the Push agent protocol.");

            pushAgent.SetConnectionContext(this);
            return Util.CompletedTask;
        }

        protected override void Serialize(Stream stream)
        {
            var encoding = new System.Text.UTF8Encoding(false);
            using var writer = new BinaryWriter(stream, encoding, true);
            writer.Write((byte)this.Product);
            // Nulls are written as empty strings, so after Deserialize, InstanceId and UserName
            // are empty strings, never null.
            writer.Write(this.InstanceId ?? string.Empty);
            writer.Write(this.Isolated);
            writer.Write(this.UserName ?? string.Empty);
            Util.WriteSecureString(this.Password, encoding, writer);
        }

        protected override void Deserialize(Stream stream)
        {
            using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, true);
            this.Product = (AgentType)reader.ReadByte();
            this.InstanceId = reader.ReadString();
            this.Isolated = reader.ReadBoolean();
            this.UserName = reader.ReadString();
            this.Password = Util.ReadSecureString(System.Text.Encoding.UTF8, reader);
        }
    }
}
