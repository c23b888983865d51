/*
 * Builds the task runner manager with a fixed list of fifteen runners and decides whether this
 * node acts as primary. IsPrimary is true when SetPrimary marked the node primary or when high
 * availability mode is off, so outside that mode every node is primary.
 */
using Privobex.BuildMaster.ClusterManagement;
using Privobex.Diagnostics;

#pragma warning disable PRIVOBEX5001

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    /// <summary>
    /// BuildMaster task runner manager.
    /// </summary>
    internal sealed class BuildMasterTaskRunnerManager : TaskRunnerManager
    {
        private bool isPrimary;
        /// <summary>
        /// Last successfully read high availability setting; it starts false, so if the first read
        /// throws, the node counts as primary.
        /// </summary>
        private bool isHighAvailability = false;

        private BuildMasterTaskRunnerManager(params TaskRunner[] taskRunners)
            : base(taskRunners)
        {
        }

        public override bool IsPrimary => this.isPrimary || !this.IsHighAvailabilityModeEnabled();

        public void SetPrimary(bool isPrimary) => this.isPrimary = isPrimary;

        public static BuildMasterTaskRunnerManager Create() => new BuildMasterTaskRunnerManager(
            new ServiceHeartbeatRunner(),
            new FailoverDetectionRunner(),
            new EventListenerRunner(),
            new ServerCheckerRunner(),
            new ExecutionDispatcherRunner(),
            new UpdateCheckerRunner(),
            new InfrastructureSyncRunner(),
            new PipelineStageValidatorRunner(),
            new ResourceMonitorRunner(),
            new ScheduledPromotionRunner(),
            new SystemExecutionPurgeRunner(),
            new RetentionPolicyRunner(),
            new TaskRunners.RaftAnalysisRunner(),
            new TaskRunners.ContainerScannerRunner(),
            new NodeMessageCleanupRunner()
        );

        private bool IsHighAvailabilityModeEnabled()
        {
            try
            {
                // Reads the setting on every call and caches it, so a later read failure reuses
                // the last known value instead of throwing.
                return this.isHighAvailability = BuildMasterConfig.Service.HighAvailabilityMode;
            }
            catch
            {
                return this.isHighAvailability;
            }
        }
    }
}
