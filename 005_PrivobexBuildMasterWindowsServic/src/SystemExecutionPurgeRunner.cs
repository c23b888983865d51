/*
 * Once a day, starting an hour after startup, deletes system executions beyond the configured keep
 * count and then prunes the global log message table, unless shutdown preparation mode is on.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Data;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication;

[DisplayName("System Execution Cleanup")]
[Description("Purges old system executions (retention policy, build trigger, and general/manual) based on configured settings.")]
internal sealed class SystemExecutionPurgeRunner : TaskRunner
{
    public override TimeSpan TimedInterval => TimeSpan.FromHours(24);
    public override TimeSpan StartupDelay => TimeSpan.FromHours(1);

    protected override async Task RunAsync(object arguments, CancellationToken cancellationToken)
    {
        // Returning here skips both purges for this run.
        if (BuildMasterConfig.Service.ShutdownPreparationEnabled)
        {
            this.LogInformation("Skipping task because Shutdown Preparation mode is currently enabled.");
            return;
        }

        this.LogDebug("Purging executions...");
        // Executions are purged first; if this await throws, the log message purge below does not
        // run this time.
        await DB.Executions_PurgeSystemExecutionsAsync(BuildMasterConfig.Retention.KeepLastSystemExecutionCount);

        this.LogDebug("Purging entries from the global log messages table...");
        await DB.LogMessages_PurgeOldMessagesAsync(1000);
    }
}
