/*
 * Maps incoming command codes to command types, runs the commands and builds the byte reply sent
 * back to the caller. Each dispatcher reads its codes from AgentCommandAttribute when constructed.
 * GetCommand creates a fresh instance for every call. That instance is deserialized, registered by
 * id while it runs so CancelCommand and SubmitDataToCommandAsync can reach it, executed, and then
 * disposed. There are two shared instances, one for meta-agent commands and one for product
 * commands, each built lazily on first use. A reply starts with the 16-byte id and a status byte:
 * 0 means success, and 1 is followed by a serialized exception.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Privobex.Agents.Commands;
using Privobex.Agents.Connections;

namespace Privobex.Agents
{

    internal sealed class AgentCommandDispatcher
    {
        private static readonly Lazy<AgentCommandDispatcher> metaAgentDispatcher = new Lazy<AgentCommandDispatcher>(GetMetaAgentCommandDispatcher);

        private static readonly Lazy<AgentCommandDispatcher> productAgentDispatcher = new Lazy<AgentCommandDispatcher>(() => new AgentCommandDispatcher(
            typeof(Commands.Product.GetAgentEnvironmentInfoCommand),
            typeof(Commands.Product.GetHostedAgentStatusCommand),
            typeof(Commands.Product.ExecuteProcessCommand),
            typeof(Commands.Product.InvokeMethodCommand),
            typeof(Commands.Product.ExecuteJobCommand),
            typeof(Commands.Product.FileOperationCommand)
        ));

        /// <summary>
        /// Keyed by message code. A duplicate code makes GetCommands throw during construction, so
        /// a bad type list fails when the Lazy value is first read.
        /// </summary>
        private readonly SortedList<int, Type> commandFactories;
        /// <summary>
        /// Holds only commands that have an id and are currently running. Entries are removed in
        /// the finally block of ExecuteCommandAsync.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, AgentCommand> executingCommands = new ConcurrentDictionary<Guid, AgentCommand>();

        public AgentCommandDispatcher(params Type[] commands) => this.commandFactories = GetCommands(commands);

        public AgentCommand GetCommand(int code)
        {
            if (!this.commandFactories.TryGetValue(code, out var commandType))
                throw new AgentConnectionException(AgentConnectionError.UnknownCommand);

            // Activator.CreateInstance needs each registered command type to have a public
            // parameterless constructor.
            var instance = (AgentCommand)Activator.CreateInstance(commandType);
            return instance ?? throw new AgentConnectionException(AgentConnectionError.UnknownCommand);
        }

        public static AgentCommandDispatcher MetaDispatcher => metaAgentDispatcher.Value;
        /// <summary>The commands of the BuildMaster agent that a server runs on its behalf.</summary>
        public static AgentCommandDispatcher ProductDispatcher => productAgentDispatcher.Value;

        public bool HasCommand(int code) => this.commandFactories.ContainsKey(code);

        /// <summary>
        /// Writes four fields with the BinaryWriter: the message, the type's full name (empty if
        /// null), an int code, and the ToString text with its stack trace. The int holds the Reason
        /// for AgentConnectionException, the AgentType for AgentUnavailableException, and 0 for
        /// anything else. The reading side must use the same order.
        /// </summary>
        public static void SerializeException(Exception exception, BinaryWriter writer)
        {
            writer.Write(exception.Message);
            // the exception's kind, so the caller can raise the same one: its type name and reason or agent type
            writer.Write(exception.GetType().FullName ?? string.Empty);
            writer.Write(exception switch
            {
                AgentConnectionException ace => (int)ace.Reason,
                AgentUnavailableException aue => (int)aue.AgentType,
                _ => 0
            });
            writer.Write(exception.ToString());
        }

        public Task<Stream?> ExecuteCommandAsync(int code, Stream data) => this.ExecuteCommandAsync(code, data, null);
        public Task<Stream?> ExecuteCommandAsync(AgentCommand command) => this.ExecuteCommandAsync(command, null);
        public Task<Stream?> ExecuteCommandAsync(int code, Stream data, IClientConnection? connection) => this.ExecuteCommandAsync(code, data, connection, null);
        /// <summary>
        /// Runs the command; <paramref name="postData"/> sends what the command posts while it runs (with its id) to the caller.
        /// </summary>
        public Task<Stream?> ExecuteCommandAsync(int code, Stream data, IClientConnection? connection, Action<Guid, byte[]>? postData)
        {
            // An unknown code throws here, before anything is deserialized, so no reply is built
            // for it.
            var command = this.GetCommand(code);

            try
            {
                command.DeserializeInternal(data);
                // Posted data is wrapped with the id captured here, so the caller can tell which
                // command sent it.
                if (postData != null && command.Id != null)
                {
                    var id = command.Id.Value;
                    command.PostDataInternal = d => postData(id, d);
                }
            }
            catch (Exception ex) when (ex is not AgentConnectionException)
            {
                // A deserialization error other than AgentConnectionException, which propagates,
                // becomes an error reply if the id was already read. If it wasn't, the result is
                // no reply at all.
                return command.Id != null
                    ? Task.FromResult<Stream?>(GetExceptionResponse(command, ex))
                    : Task.FromResult<Stream?>(null);
            }

            return this.ExecuteCommandAsync(command, connection);
        }
        public async Task<Stream?> ExecuteCommandAsync(AgentCommand command, IClientConnection? connection)
        {
            // The command is registered before it runs, so a cancel or submitted data arriving
            // mid-execution can find it. A second command with the same id replaces the first
            // entry.
            if (command.Id != null)
                this.executingCommands[command.Id.Value] = command;

            try
            {
                command.Connection = connection;
                // A command with a response writes straight into the reply stream when it has an
                // id. Without an id it falls through to the plain path below, which runs the same
                // GetResponseAsync and discards the result.
                if (command is IAgentCommandWithResponse withResponse)
                {
                    if (command.Id != null)
                    {
                        var responseStream = new MemoryStream();
                        var writer = new BinaryWriter(responseStream);
                        // The id takes bytes 0–15 and the status byte 0 sits at 16. The response
                        // body therefore starts at position 17, which is passed as the
                        // OffsetStream's offset.
                        writer.Write(command.Id.Value.ToByteArray());
                        writer.Write((byte)0);

                        try
                        {
                            await withResponse.ExecuteAsync(new OffsetStream(responseStream, responseStream.Position)).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            // On failure, whatever the response wrote is replaced. Status 1 goes
                            // to position 16, the exception is written from 17 through the writer
                            // that shares the stream, and SetLength cuts off leftover response
                            // bytes. For example, if 40 response bytes were written and the
                            // exception takes 30, the stream ends at 47.
                            responseStream.Position = 16;
                            responseStream.WriteByte(1);
                            SerializeException(ex, writer);
                            responseStream.SetLength(responseStream.Position);
                        }

                        // Rewound so the caller reads the reply from the start.
                        responseStream.Position = 0;

                        return responseStream;
                    }
                }

                // Execution errors are captured rather than thrown. A command with an id always
                // gets a reply with status 0 or 1; one without an id gets null.
                Exception? error = null;
                try
                {
                    await command.ExecuteAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    error = ex;
                }

                return command.Id != null ? GetExceptionResponse(command, error) : null;
            }
            finally
            {
                // Runs on every path, including the early return of the response stream. Commands
                // implementing IDisposable are disposed here, so a command must not be reused
                // after it has been executed.
                if (command.Id != null)
                    this.executingCommands.TryRemove(command.Id.Value, out _);

                if (command is IDisposable disposable)
                    disposable.Dispose();
            }
        }
        /// <summary>
        /// Unknown or already finished ids are ignored.
        /// </summary>
        public void CancelCommand(Guid id)
        {
            if (this.executingCommands.TryGetValue(id, out var command))
                command.Cancel();
        }
        /// <summary>
        /// Data for an id that isn't running is dropped, and a completed task is returned.
        /// </summary>
        public Task SubmitDataToCommandAsync(Guid id, byte[] data)
        {
            if (this.executingCommands.TryGetValue(id, out var command))
                return command.SubmitDataAsync(data);
            else
                return Util.CompletedTask;
        }

        /// <summary>
        /// Builds both kinds of reply. With a null error it writes only the id and status 0, which
        /// is 17 bytes.
        /// </summary>
        private static Stream GetExceptionResponse(AgentCommand command, Exception? error)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(command.Id!.Value.ToByteArray());
            if (error == null)
            {
                writer.Write((byte)0);
            }
            else
            {
                writer.Write((byte)1);
                SerializeException(error, writer);
            }
            stream.Position = 0;
            return stream;
        }
        private static AgentCommandDispatcher GetMetaAgentCommandDispatcher() => new AgentCommandDispatcher(
            typeof(CreateSessionCommand),
            typeof(GetAgentRootPathCommand),
            typeof(GetMetaAgentEnvironmentInfoCommand),
            typeof(HostedProcessHealthCheckCommand),
            typeof(SetConnectionContextCommand),
            typeof(TerminateSessionCommand),
            typeof(UpdateAgentCommand)
        );
        /// <summary>
        /// Throws InvalidOperationException for a type without the attribute. SortedList.Add throws
        /// ArgumentException when two types share a code.
        /// </summary>
        private static SortedList<int, Type> GetCommands(params Type[] commands)
        {
            var list = new SortedList<int, Type>(commands.Length);
            foreach (var command in commands)
            {
                var attr = (AgentCommandAttribute?)command.GetCustomAttribute(typeof(AgentCommandAttribute));
                if (attr == null)
                    throw new InvalidOperationException("Agent command " + command.Name + " is missing " + nameof(AgentCommandAttribute) + ".");

                list.Add(attr.MessageTypeCode, command);
            }

            return list;
        }
    }
}
