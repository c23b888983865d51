using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace Privobex.Agents.Connections
{
    /// <summary>
    /// The caller's side of commands in flight: gives each command its id and request bytes, and completes it when its
    /// response arrives; data that a running command posts goes to its <see cref="AgentCommand.ProcessData"/>.
    /// </summary>
    internal sealed class PendingCommands
    {
        private readonly ConcurrentDictionary<Guid, (AgentCommand Command, TaskCompletionSource<object?> Result)> pending = new();
        private Exception? failure;

        /// <summary>Registers the command under a new id and returns its serialized request and the task of its response.</summary>
        public (MemoryStream Request, Task<object?> Response) Begin(AgentCommand command, CancellationToken cancellationToken)
        {
            if (this.failure != null)
                throw this.failure;

            command.Id = Guid.NewGuid();
            var request = new MemoryStream();
            command.SerializeInternal(request);
            request.Position = 0;

            var tcs = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            this.pending[command.Id.Value] = (command, tcs);
            if (cancellationToken.CanBeCanceled)
            {
                var id = command.Id.Value;
                var registration = cancellationToken.Register(() =>
                {
                    if (this.pending.TryRemove(id, out var p))
                        p.Result.TrySetCanceled(cancellationToken);
                });
                tcs.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
            }

            return (request, tcs.Task);
        }
        public void Forget(Guid id) => this.pending.TryRemove(id, out _);

        /// <summary>Completes the command that a response (its id, a status byte, then the response or the error) is for.</summary>
        public void HandleResponse(Stream data)
        {
            var id = ReadId(data);
            if (!this.pending.TryRemove(id, out var p))
                return;

            try
            {
                if (data.ReadByte() == 0)
                    p.Result.TrySetResult(p.Command is IAgentCommandWithResponse withResponse ? withResponse.DeserializeResponse(data) : null);
                else
                    p.Result.TrySetException(ReadException(data));
            }
            catch (Exception ex)
            {
                p.Result.TrySetException(new AgentConnectionException(AgentConnectionError.SerializationError, ex));
            }
        }
        /// <summary>Hands data that a running command posted (its id, then the data) to the command.</summary>
        public void HandleCommandData(Stream data)
        {
            var id = ReadId(data);
            if (this.pending.TryGetValue(id, out var p))
                p.Command.ProcessData?.Invoke(data);
        }
        /// <summary>Fails every command in flight, and every later one, with <paramref name="error"/>.</summary>
        public void FailAll(Exception error)
        {
            this.failure = error;
            foreach (var id in this.pending.Keys)
            {
                if (this.pending.TryRemove(id, out var p))
                    p.Result.TrySetException(error);
            }
        }

        public static byte[] WithId(Guid id, byte[] data)
        {
            var result = new byte[16 + data.Length];
            id.ToByteArray().CopyTo(result, 0);
            data.CopyTo(result, 16);
            return result;
        }
        public static Guid ReadId(Stream data)
        {
            var id = new byte[16];
            data.ReadExactly(id);
            return new Guid(id);
        }

        /// <summary>The exception that <see cref="AgentCommandDispatcher.SerializeException"/> wrote, raised again on this side.</summary>
        private static Exception ReadException(Stream data)
        {
            var reader = new BinaryReader(data, Encoding.UTF8, true);
            var message = reader.ReadString();
            var typeName = reader.ReadString();
            int code = reader.ReadInt32();
            var details = reader.ReadString();
            if (typeName == typeof(AgentConnectionException).FullName)
                return new AgentConnectionException((AgentConnectionError)code, message);
            if (typeName == typeof(AgentUnavailableException).FullName)
                return new AgentUnavailableException((AgentType)code);
            return new RemoteAgentException(message, typeName, details);
        }
    }
}
