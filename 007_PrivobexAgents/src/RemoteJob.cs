using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;

#nullable enable

namespace Privobex.Agents
{
    /// <summary>An agent service that runs jobs on the server and returns their results.</summary>
    public interface IRemoteJobExecuter
    {
        Task<object> ExecuteJobAsync(RemoteJob job, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Work that is sent to an agent and run there; its result comes back to the caller. The agent makes the job from
    /// its type's name (so the type must be there too, with a public constructor without parameters) and
    /// <see cref="Deserialize"/>; what the job logs there is raised by <see cref="MessageLogged"/> here.
    /// </summary>
    public abstract class RemoteJob
    {
        private Action<MessageLevel, string>? log;

        /// <summary>Raised on the caller's side for each message the job logs on the agent.</summary>
        public event EventHandler<LogMessageEventArgs>? MessageLogged;

        public abstract void Serialize(Stream stream);
        public abstract void Deserialize(Stream stream);
        public abstract Task<object?> ExecuteAsync(CancellationToken cancellationToken);
        public abstract void SerializeResponse(Stream stream, object? result);
        public abstract object? DeserializeResponse(Stream stream);

        protected void Log(MessageLevel level, string message) => this.log?.Invoke(level, message);

        internal void SetLogger(Action<MessageLevel, string> log) => this.log = log;
        internal void OnMessageLogged(MessageLevel level, string message) => this.MessageLogged?.Invoke(this, new LogMessageEventArgs(level, message));
    }
}
