using System;
using System.IO;
using System.Threading.Tasks;
using Privobex.Agents.Connections;

#nullable enable

namespace Privobex.Agents.Hosting
{
    /// <summary>
    /// The agent's side of a connection: runs each command that arrives (the meta agent's commands with the meta
    /// dispatcher, the rest with the product agent's) and queues its response; hands submitted data and cancellations
    /// to running commands. Commands run side by side, so a long one does not hold up the others.
    /// </summary>
    internal sealed class AgentMessageProcessor
    {
        private readonly IClientConnection connection;
        private readonly AgentCommandDispatcher productDispatcher;
        private readonly Action<int, byte[]> send;

        /// <param name="send">Queues a message (its code and data) to the caller, in order.</param>
        public AgentMessageProcessor(IClientConnection connection, AgentCommandDispatcher productDispatcher, Action<int, byte[]> send)
        {
            this.connection = connection;
            this.productDispatcher = productDispatcher;
            this.send = send;
        }

        public void Process(int messageTypeCode, Stream data)
        {
            switch (messageTypeCode)
            {
                case MessageTypeCodes.CancelCommand:
                    var cancelId = PendingCommands.ReadId(data);
                    AgentCommandDispatcher.MetaDispatcher.CancelCommand(cancelId);
                    this.productDispatcher.CancelCommand(cancelId);
                    return;

                case MessageTypeCodes.SubmitData:
                    var id = PendingCommands.ReadId(data);
                    var bytes = new byte[data.Length - data.Position];
                    data.ReadExactly(bytes);
                    _ = this.productDispatcher.SubmitDataToCommandAsync(id, bytes);
                    return;
            }

            var dispatcher = AgentCommandDispatcher.MetaDispatcher.HasCommand(messageTypeCode) ? AgentCommandDispatcher.MetaDispatcher : this.productDispatcher;
            _ = this.ExecuteAsync(dispatcher, messageTypeCode, data);
        }

        private async Task ExecuteAsync(AgentCommandDispatcher dispatcher, int messageTypeCode, Stream data)
        {
            Stream? response;
            try
            {
                response = await dispatcher.ExecuteCommandAsync(messageTypeCode, data, this.connection, (id, d) => this.send(MessageTypeCodes.CommandData, PendingCommands.WithId(id, d))).ConfigureAwait(false);
            }
            catch (AgentConnectionException ex) when (ex.Reason == AgentConnectionError.UnknownCommand && data.CanSeek)
            {
                // answer with the error when the command's id can be read
                data.Position = 0;
                if (data.ReadByte() != 1)
                    return;
                var id = new byte[16];
                data.ReadExactly(id);
                var error = new MemoryStream();
                var writer = new BinaryWriter(error);
                writer.Write(id);
                writer.Write((byte)1);
                AgentCommandDispatcher.SerializeException(ex, writer);
                response = error;
            }

            if (response != null)
            {
                var bytes = new byte[response.Length - response.Position];
                response.ReadExactly(bytes);
                this.send(MessageTypeCodes.MessageResponse, bytes);
            }
        }
    }
}
