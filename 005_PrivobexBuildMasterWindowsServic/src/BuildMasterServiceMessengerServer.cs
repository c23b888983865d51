using Privobex.BuildMaster.ClusterManagement;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Messaging;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    /// <summary>
    /// Receives service messages through a database queue in high availability mode, or through the
    /// in-process queue in single process mode. Otherwise no handler is attached.
    /// </summary>
    internal sealed class BuildMasterServiceMessengerServer
    {
        private static BuildMasterServiceMessengerServer? instance;

        private readonly TaskRunnerManager executerManager;
        private readonly DatabaseMessageQueue? dbQueue;

        /// <summary>
        /// Throws until InitializeAndStartServiceMessengerAsync has completed.
        /// </summary>
        private static BuildMasterServiceMessengerServer Instance => instance ?? throw new InvalidOperationException($"{nameof(BuildMasterServiceMessengerServer)} has not been successfully initialized.");

        private BuildMasterServiceMessengerServer(TaskRunnerManager executerManager, int? clusterNodeId)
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
        }

        /// <summary>
        /// Run requests are started without waiting and answered with null. Unknown message types
        /// also get null. Restart requests are ignored outside high availability mode.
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
                    if (BuildMasterConfig.Service.HighAvailabilityMode)
                        RestartMan.RestartProcess();

                    break;
            }

            return Task.FromResult<object>(null!);
        }

        public static async Task InitializeAndStartServiceMessengerAsync(TaskRunnerManager executerManager)
        {
            int? clusterNodeId = null;

            if (BuildMasterConfig.Service.HighAvailabilityMode)
                clusterNodeId = await ClusterNodeConfiguration.GetOrUpdateServiceId(updateHeartbeat: false).ConfigureAwait(false);

            instance = new BuildMasterServiceMessengerServer(executerManager, clusterNodeId);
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
