/*
 * Every five minutes, refreshes this node's service id with a heartbeat and turns on Loupe
 * diagnostics when configuration enables it while it is still off; Enable is given a callback that
 * re-reads that same setting rather than a fixed value.
 */
using System.ComponentModel;
using Privobex.BuildMaster.ClusterManagement;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication;

[DisplayName("Service Heartbeat")]
[Description("Periodically pings the BuildMaster database to verify connectivity.")]
internal sealed class ServiceHeartbeatRunner : TaskRunner
{
    public override TimeSpan TimedInterval => TimeSpan.FromMinutes(5);

    protected override async Task RunAsync(object arguments, CancellationToken cancellationToken)
    {
        await ClusterNodeConfiguration.GetOrUpdateServiceId(updateHeartbeat: true);

        if (BuildMasterConfig.Diagnostics.IsLoupeEnabled() && !Loupe.Enabled)
        {
            Loupe.Enable("BuildMaster", "Service", typeof(BuildMasterService).Assembly.GetName().Version, () => BuildMasterConfig.Diagnostics.IsLoupeEnabled());
        }
    }
}
