using Privobex.BuildMaster.ClusterManagement;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Messaging;
using Privobex.ServiceMessaging;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    /// <summary>
    /// Receives service messages through a database queue in high availability mode, or through the
    /// in-process queue in single process mode; a web application in another process, or on another
    /// node, sends them over a service messenger that listens on the messenger endpoint.
    /// </summary>
    internal sealed class BuildMasterServiceMessengerServer
    {
        private static BuildMasterServiceMessengerServer? instance;

        private readonly TaskRunnerManager executerManager;
        private readonly DatabaseMessageQueue? dbQueue;
        private readonly ServiceMessenger? messenger;

        /// <summary>
        /// Throws until InitializeAndStartServiceMessengerAsync has completed.
        /// </summary>
        private static BuildMasterServiceMessengerServer Instance => instance ?? throw new InvalidOperationException($"{nameof(BuildMasterServiceMessengerServer)} has not been successfully initialized.");

        private BuildMasterServiceMessengerServer(TaskRunnerManager executerManager, int? clusterNodeId, string? endpoint)
        {
            this.executerManager = executerManager;

            // A node id is set only in high availability mode.
            if (clusterNodeId != null)
            {
                this.dbQueue = new DatabaseMessageQueue(clusterNodeId.Value, this.HandleMessageAsync);
                this.dbQueue.StartListening();
            }
            else if (RestartMan.SingleProcessMode)
            {
                InternalMessageQueue.Instance.HandleServiceMessage = this.HandleMessageAsync;
            }

            if (!string.IsNullOrEmpty(endpoint))
            {
                // the key exists before the endpoint listens, so a client that connects reads the same one
                MessengerConfig.GetKey();
                this.messenger = ServiceMessenger.CreateServer(endpoint, MessengerConfig.GetKey);
                this.messenger.AddHandler<RunExecuterMessage, object>(m => this.HandleMessageAsync(m!).GetAwaiter().GetResult());
                this.messenger.AddHandler<GetExecutionStatusMessage, object>(m => this.HandleMessageAsync(m!).GetAwaiter().GetResult());
                this.messenger.AddHandler<GetExecuterStatusMessage, object>(m => this.HandleMessageAsync(m!).GetAwaiter().GetResult());
                this.messenger.AddHandler<RestartServiceMessage, object>(m => this.HandleMessageAsync(m!).GetAwaiter().GetResult());
                this.messenger.Start();
            }
        }

        /// <summary>
        /// Run requests are started without waiting and answered with null. Unknown message types
        /// also get null. A restart request restarts this process, which loads the extensions again.
        /// </summary>
        private Task<object> HandleMessageAsync(object message)
        {
            switch (message)
            {
                case RunExecuterMessage runTaskMessage:
                    this.RunExecuter(runTaskMessage.Name, runTaskMessage.Arguments);
                    break;
                case GetExecutionStatusMessage getExecutionStatusMessage:
                    return Task.FromResult<object>(HandleGetExecutionStatus(getExecutionStatusMessage));
                case GetExecuterStatusMessage getExecuterStatusMessage:
                    return Task.FromResult<object>(HandleGetExecuterStatus(getExecuterStatusMessage));
                case RestartServiceMessage _:
                    RestartMan.RestartProcess();

                    break;
            }

            return Task.FromResult<object>(null!);
        }

        public static async Task InitializeAndStartServiceMessengerAsync(TaskRunnerManager executerManager)
        {
            int? clusterNodeId = null;
            // the web application reaches a service in its own process through the in-process queue
            string? endpoint = RestartMan.SingleProcessMode ? null : MessengerConfig.Endpoint;

            if (BuildMasterConfig.Service.HighAvailabilityMode)
            {
                clusterNodeId = await ClusterNodeConfiguration.GetOrUpdateServiceId(updateHeartbeat: false).ConfigureAwait(false);
                endpoint = (await DB.ClusterNodes_GetNodesAsync("S").ConfigureAwait(false)).FirstOrDefault(n => n.ClusterNode_Id == clusterNodeId)?.GetMessengerEndpoint(false);
            }

            instance = new BuildMasterServiceMessengerServer(executerManager, clusterNodeId, endpoint);
        }

        public static void RunTaskRunner(string executerName, object arguments = null)
        {
            Instance.RunExecuter(executerName, arguments);
        }

        private void RunExecuter(string executerName, object arguments) => this.executerManager.RunOnceAsync(executerName, arguments);

        /// <summary>
        /// Any failure yields null, including a missing runner of that name or one of another type.
        /// </summary>
        private static Execution.ActiveExecutionStatus HandleGetExecutionStatus(GetExecutionStatusMessage message)
        {
            try
            {
                return ((ExecutionDispatcherRunner)Instance.executerManager["Execution Dispatcher"]).GetExecutionStatus(message.ExecutionId);
            }
            catch
            {
                return null;
            }
        }

        private static TaskRunnerStatus[] HandleGetExecuterStatus(GetExecuterStatusMessage message)
        {
            return Instance.executerManager.GetStatus().ToArray();
        }
    }
}
