using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.BuildMaster.Extensibility.Agents
{
    /// <summary>An agent service that starts processes on the server.</summary>
    public interface IRemoteProcessExecuter
    {
        IRemoteProcess CreateProcess(RemoteProcessStartInfo startInfo);
        /// <summary>The value of an environment variable on the server; null when it is not set.</summary>
        Task<string> GetEnvironmentVariableValueAsync(string name);
    }

    /// <summary>A process on the server, created but not started until <see cref="StartAsync"/>.</summary>
    public interface IRemoteProcess : IDisposable
    {
        /// <summary>Raised for each line the process writes to its standard output.</summary>
        event EventHandler<ProcessDataReceivedEventArgs> OutputDataReceived;
        /// <summary>Raised for each line the process writes to its standard error.</summary>
        event EventHandler<ProcessDataReceivedEventArgs> ErrorDataReceived;
        /// <summary>The exit code once the process has exited; null before.</summary>
        int? ExitCode { get; }
        Task StartAsync(CancellationToken cancellationToken = default);
        /// <summary>Completes when the process has exited.</summary>
        Task WaitAsync(CancellationToken cancellationToken = default);
    }

    /// <summary>What to start on the server.</summary>
    public sealed class RemoteProcessStartInfo
    {
        public string FileName { get; set; }
        public string Arguments { get; set; }
        /// <summary>The directory it starts in; the agent's own when not given.</summary>
        public string WorkingDirectory { get; set; }
    }

    /// <summary>A line of a remote process's output.</summary>
    public sealed class ProcessDataReceivedEventArgs(string data) : EventArgs
    {
        public string Data { get; } = data;
    }

    /// <summary>An agent service that invokes a method on the server and returns its result.</summary>
    public interface IRemoteMethodExecuter
    {
        Task<object> InvokeMethodAsync(MethodBase method, object instance, object[] parameters);
    }
}
