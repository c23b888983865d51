/*
 * In high availability mode, each heartbeat compares the manager's primary flag with the result of
 * IsPrimaryNowAsync and updates and logs the flag only when they differ. In single-server mode it
 * returns at once. It runs whether or not this node is primary, because deciding that is its job.
 */
using System.ComponentModel;
using Privobex.BuildMaster.ClusterManagement;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication;

/// <summary>
/// Detects changes in the primary server state.
/// </summary>
[DisplayName("Failover Detection")]
[Description("When running in a High Availability configuration, detects failover conditions and ensures task runners are running on another server.")]
internal sealed partial class FailoverDetectionRunner : TaskRunner
{
    public override bool ExecuteOnlyWhenPrimary => false; // so it can run to determine primary state
    public override TimeSpan TimedInterval => new(0, 0, BuildMasterConfig.Service.FailoverHeartbeat);

    /// <summary>
    /// Reads false when there is no Manager; the setter casts Manager to
    /// BuildMasterTaskRunnerManager and does nothing when Manager is null.
    /// </summary>
    private bool IsPrimary
    {
        get => this.Manager?.IsPrimary ?? false;
        set => ((BuildMasterTaskRunnerManager?)this.Manager)?.SetPrimary(value);
    }

    protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
    {
        // not required with single-server mode
        if (!BuildMasterConfig.Service.HighAvailabilityMode)
            return;

        bool isPrimaryNow = await IsPrimaryNowAsync();

        // Only a change is acted on: a stored false with true now sets primary, a stored true with
        // false now clears it, and equal values leave it as is.
        if (!this.IsPrimary && isPrimaryNow)
        {
            this.LogInformation("This is now the primary server.");
            this.IsPrimary = true;
        }
        else if (this.IsPrimary && !isPrimaryNow)
        {
            this.LogInformation("This is no longer the primary server.");
            this.IsPrimary = false;
        }
    }
}
