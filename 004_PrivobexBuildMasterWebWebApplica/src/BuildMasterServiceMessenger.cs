using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Messaging;
using Privobex.ServiceMessaging;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication
{
    /// <summary>
    /// The web application's line to the service. When both run in this process (the default), a
    /// message goes straight to the handler that the service set on <see cref="InternalMessageQueue"/>;
    /// when the service runs in its own process, it goes over a service messenger client to
    /// <see cref="MessengerConfig.Endpoint"/>; in high availability mode, over one client per live
    /// service node (<see cref="AggregateServiceMessengerClient"/>), run requests to the primary node.
    /// </summary>
    internal static class BuildMasterServiceMessenger
    {
        private static readonly TimeSpan StatusTimeout = TimeSpan.FromSeconds(5);
        private static readonly object messengerLock = new();
        private static IServiceMessenger? messenger;

        public static string ServiceName => BuildMasterConfig.Service.Name ?? "BuildMaster Service";

        /// <summary>The messenger to the service, made on first use; null while the service runs in this process.</summary>
        public static IServiceMessenger? Messenger
        {
            get
            {
                if (InProcess)
                    return null;

                lock (messengerLock)
                {
                    if (messenger == null)
                    {
                        if (BuildMasterConfig.Service.HighAvailabilityMode)
                        {
                            var aggregate = new AggregateServiceMessengerClient();
                            aggregate.Start();
                            messenger = aggregate;
                        }
                        else
                        {
                            var client = ServiceMessenger.CreateClient(MessengerConfig.Endpoint, MessengerConfig.GetKey);
                            client.Start();
                            messenger = client;
                        }
                    }

                    return messenger;
                }
            }
        }

        private static bool InProcess => RestartMan.SingleProcessMode && !BuildMasterConfig.Service.HighAvailabilityMode;

        /// <summary>Asks the service to run the named task runner now; does not wait for the run, and a stopped service misses the call as one in another process does.</summary>
        public static void RunExecuter(string name, object? arguments = null)
        {
            var message = new RunExecuterMessage { Name = name, Arguments = arguments };
            if (InProcess)
                _ = InternalMessageQueue.Instance.HandleServiceMessage?.Invoke(message);
            else
                Messenger!.SendMessage(message);
        }

        public static void RunPromotionRequirementVerifierExecuter(int buildId) => RunExecuter("Pipeline Stage Validator", buildId);
        public static void RunRepositoryMonitorExecuter(int repositoryMonitorId) => RunExecuter("Repository Monitor", repositoryMonitorId);
        public static void RunResourceMonitorExecuter(int resourceMonitorId) => RunExecuter("Resource Monitor", resourceMonitorId);

        /// <summary>
        /// Running when the service answers within a few seconds; Stopped, with the reason, when it
        /// does not.
        /// </summary>
        public static async Task<ServiceStatusInfo> GetStatusAsync()
        {
            try
            {
                await SendAsync(new GetExecuterStatusMessage(), null).ConfigureAwait(false);
                return new ServiceStatusInfo(ExtendedServiceStatus.Running, null);
            }
            catch (Exception ex)
            {
                return new ServiceStatusInfo(ExtendedServiceStatus.Stopped, ex.Message);
            }
        }

        public static async Task<TaskRunnerStatus[]> GetExecuterStatusAsync()
        {
            return (TaskRunnerStatus[]?)await SendAsync(new GetExecuterStatusMessage(), null).ConfigureAwait(false) ?? [];
        }

        /// <summary>The status of a running execution, asked of the node that runs it; null when no service runs it.</summary>
        public static async Task<ActiveExecutionStatus?> GetExecutionStatusAsync(int executionId, int? clusterNodeId)
        {
            return (ActiveExecutionStatus?)await SendAsync(new GetExecutionStatusMessage { ExecutionId = executionId }, clusterNodeId).ConfigureAwait(false);
        }

        /// <summary>The status that the server checker last recorded for the server.</summary>
        public static ServerStatusInfo GetServerStatus(int serverId)
        {
            var server = DB.Servers_GetServer(serverId).Servers.FirstOrDefault();
            return new ServerStatusInfo(serverId, server?.ServerStatus_Code ?? Data.Domains.ServerStatus.Unknown);
        }

        public static IEnumerable<ServerStatusInfo> GetServerStatuses()
        {
            return DB.Servers_GetServers(includeDeleted: false).Select(s => new ServerStatusInfo(s.Server_Id, s.ServerStatus_Code ?? Data.Domains.ServerStatus.Unknown)).ToList();
        }

        /// <summary>
        /// A service in another process loads extensions when it starts, so it is asked to restart;
        /// a service in this process shares the web application's extensions, which the caller
        /// reloads.
        /// </summary>
        public static void ReloadExtensions()
        {
            if (!InProcess)
                Messenger!.SendMessage(new RestartServiceMessage());
        }

        /// <summary>Asks every service node to restart, and waits for their answers.</summary>
        public static void RestartNodes()
        {
            if (InProcess)
                return;

            if (Messenger is AggregateServiceMessengerClient aggregate)
                aggregate.SendMessageToAllWithResponseAsync(new RestartServiceMessage()).GetAwaiter().GetResult();
            else
                Messenger!.SendMessageWithResponseAsync(new RestartServiceMessage()).Wait(StatusTimeout);
        }

        private static Func<object, Task<object>> GetInternalHandler()
        {
            return InternalMessageQueue.Instance.HandleServiceMessage ?? throw new InvalidOperationException("The service is not running in this process.");
        }

        private static async Task<object?> SendAsync(ServiceMessage message, int? clusterNodeId)
        {
            if (InProcess)
                return await GetInternalHandler()(message).WaitAsync(StatusTimeout).ConfigureAwait(false);

            using var cancellation = new CancellationTokenSource(StatusTimeout);
            if (clusterNodeId != null && Messenger is AggregateServiceMessengerClient aggregate)
                return await aggregate.SendMessageWithResponseAsync(clusterNodeId.Value, message, cancellation.Token).ConfigureAwait(false);

            return await Messenger!.SendMessageWithResponseAsync(message, cancellation.Token).ConfigureAwait(false);
        }

        internal sealed record ServiceStatusInfo(ExtendedServiceStatus Status, string? ErrorText);

        internal sealed record ServerStatusInfo(int ServerId, string Status);
    }
}
