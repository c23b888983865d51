using Privobex.Diagnostics;
using Privobex.ServiceMessaging;

namespace Privobex.BuildMaster.Messaging
{
    /// <summary>Asks the service to run the named task runner now, with the arguments given.</summary>
    public sealed class RunExecuterMessage : ServiceMessage
    {
        public string Name { get; set; }
        public object Arguments { get; set; }
    }

    /// <summary>Asks the service for the status of an execution it runs; the answer is an ActiveExecutionStatus or null.</summary>
    public sealed class GetExecutionStatusMessage : ServiceMessage
    {
        public int ExecutionId { get; set; }
    }

    /// <summary>Asks the service for the status of its task runners; the answer is a TaskRunnerStatus array.</summary>
    public sealed class GetExecuterStatusMessage : ServiceMessage
    {
    }

    /// <summary>Asks a node of a high availability cluster to restart its process.</summary>
    public sealed class RestartServiceMessage : ServiceMessage
    {
    }

    /// <summary>A message that the service logged, passed on to whoever watches its output.</summary>
    public sealed class ServiceLogMessage : ServiceMessage
    {
        public ServiceLogMessage()
        {
        }
        public ServiceLogMessage(MessageLevel level, string message)
        {
            this.Level = level;
            this.Message = message;
        }

        public MessageLevel Level { get; set; }
        public string Message { get; set; }
    }
}
