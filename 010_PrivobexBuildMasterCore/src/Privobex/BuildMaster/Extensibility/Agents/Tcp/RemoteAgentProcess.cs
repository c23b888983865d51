/*
 * Runs a process on an agent as one ExecuteProcessCommand sent over a command channel. The
 * constructor builds the command from the start info and sends each chunk of data the command
 * reports to the output or error event. StartAsync sends the command and returns at once,
 * WaitAsync awaits the command's result and stores it as the exit code, and Dispose cancels the
 * command if it is still running. StartAsync must be called before WaitAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents.Commands.Product;
using Privobex.Agents.Connections;

namespace Privobex.BuildMaster.Extensibility.Agents.Tcp
{
    /// <summary>A process that a Privobex agent runs; its output lines arrive while it runs.</summary>
    internal sealed class RemoteAgentProcess : IRemoteProcess
    {
        private readonly IAgentCommandChannel channel;
        private readonly ExecuteProcessCommand command;
        private Task<object> running;
        private bool disposed;

        public RemoteAgentProcess(IAgentCommandChannel channel, RemoteProcessStartInfo startInfo)
        {
            ArgumentNullException.ThrowIfNull(startInfo);
            this.channel = channel;
            this.command = new ExecuteProcessCommand { FileName = startInfo.FileName, Arguments = startInfo.Arguments, WorkingDirectory = startInfo.WorkingDirectory };
            // ReadLine splits each chunk into an error flag and its text; if the chosen event has
            // no handler attached, the line is dropped.
            this.command.ProcessData = data =>
            {
                var (isError, text) = ExecuteProcessCommand.ReadLine(data);
                (isError ? this.ErrorDataReceived : this.OutputDataReceived)?.Invoke(this, new ProcessDataReceivedEventArgs(text));
            };
        }

        public event EventHandler<ProcessDataReceivedEventArgs> OutputDataReceived;
        public event EventHandler<ProcessDataReceivedEventArgs> ErrorDataReceived;

        public int? ExitCode { get; private set; }

        public Task StartAsync(CancellationToken cancellationToken = default)
        {
            // A non-null running task marks the process as started, so a second call throws
            // instead of sending the command again; failures of the command itself show up later,
            // in WaitAsync.
            if (this.running != null)
                throw new InvalidOperationException("The process has already been started.");

            this.running = this.channel.ExecuteCommandAsync(this.command, cancellationToken);
            return Task.CompletedTask;
        }
        public async Task WaitAsync(CancellationToken cancellationToken = default)
        {
            var running = this.running ?? throw new InvalidOperationException("The process has not been started.");
            // Cancelling the token stops only this wait, not the command on the agent, and
            // ExitCode then stays null.
            this.ExitCode = (int)await running.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        public void Dispose()
        {
            if (this.disposed)
                return;

            // This is set first so that a second Dispose does nothing; the cancel request is not
            // awaited.
            this.disposed = true;
            // a process that is still running is stopped on the agent
            if (this.running is { IsCompleted: false } && this.command.Id is Guid id)
                _ = this.channel.CancelCommandAsync(id);
        }
    }
}
