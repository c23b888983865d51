using System;

namespace Privobex.Agents
{
    /// <summary>
    /// Codes are sent on the wire and both ends must agree, so never renumber. Product agent codes
    /// start at 20.
    /// </summary>
    internal static class MessageTypeCodes
    {
        public const int MessageResponse = 0;
        public const int JobMessage = 1;
        /// <summary>
        /// Body includes the updated assemblies.
        /// </summary>
        public const int UpdateAgent = 2;
        /// <summary>
        /// Requests the agent's working directory which is used by hosted agents. Return value is a String.
        /// </summary>
        public const int GetAgentRootPath = 3;
        /// <summary>
        /// Immediately returns a true value to verify that the current agent process is running.
        /// </summary>
        public const int HealthCheck = 4;

        /// <summary>
        /// Codes 5 and 7 carry the same context fields; 5 is push only, 7 pull only.
        /// </summary>
        public const int SetConnectionContext = 5;
        public const int GetMetaAgentEnvironmentInfo = 6;
        public const int CreateSession = 7;
        /// <summary>
        /// The TerminateSession body is only the session id returned by CreateSession.
        /// </summary>
        public const int TerminateSession = 8;
        /// <summary>
        /// Data that a running command posts to the caller: the command's id, then the data.
        /// </summary>
        public const int CommandData = 9;
        /// <summary>
        /// Data for a running command (such as a process's input): the command's id, then the data.
        /// </summary>
        public const int SubmitData = 10;
        /// <summary>
        /// Cancels a running command: the command's id.
        /// </summary>
        public const int CancelCommand = 11;

        // the product agent's commands
        public const int GetAgentEnvironmentInfo = 20;
        public const int GetHostedAgentStatus = 21;
        public const int ExecuteProcess = 22;
        public const int InvokeMethod = 23;
        public const int FileOperation = 24;
    }
}
