/*
 * Purges execution logs build by build for the builds the database selects for this policy,
 * passing the policy's environment id to each purge. With a retention size in megabytes,
 * IsReadyToRunAsync lets the purge run only once the log table has reached that size. PurgeAsync
 * then re-reads the size before each build and stops as soon as the table is below the limit.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Retention;

internal sealed class ExecutionLogRetentionPolicy(RetentionPolicies_Extended policy) : RetentionPolicyBase(policy)
{
    public override async Task PurgeAsync(CancellationToken cancellationToken)
    {
        this.LogDebug("Getting list of qualifying builds...");

        using var db = new DB.Context { Timeout = 1000 };
        var builds = await db.RetentionPolicies_GetBuildsWithLogsToPurgeAsync(Policy.RetentionPolicy_Id);
        this.LogDebug($"Found {builds.Count} builds.");

        foreach (var build in builds)
        {
            // The size is queried again on every pass: with a 500 MB limit, a table now at 480 MB
            // ends the loop.
            if (Policy.Retention_Size.HasValue && Policy.Retention_Size > await this.GetLogTableSizeMbAsync())
            {
                this.LogDebug("No more logs will be deleted because a retention size is set.");
                break;
            }

            var s = $"Purging execution logs for {build.Application_Name} {build.Release_Name} (build {build.Build_Number})";
            if (!string.IsNullOrEmpty(Policy.PurgeIn_Environment_Name))
                s += " to " + Policy.PurgeIn_Environment_Name + "...";
            else
                s += "...";

            this.LogDebug(s);

            if (!this.Simulation)
            {
                var result = await db.Builds_PurgeExecutionLogsAsync(build.Build_Id, Policy.PurgeIn_Environment_Id, null, null, null);
                var affectedRows = result!.Value;
                this.LogDebug($"Purged {affectedRows} logs.");
            }
        }
    }

    protected override async ValueTask<bool> IsReadyToRunAsync()
    {
        if (!Policy.Retention_Size.HasValue)
            return true;

        return await this.CheckLogSizeConditionAsync();
    }

    private async Task<bool> CheckLogSizeConditionAsync()
    {
        var logSize = await this.GetLogTableSizeMbAsync();
        this.LogDebug($"Log size is {logSize} MB");
        // Reaching the limit exactly already counts as ready.
        return logSize >= Policy.Retention_Size;
    }

    /// <summary>
    /// Reads the size of the execution logs from the program's database. Any failure returns 0, which disables
    /// size-based purging for that check.
    /// </summary>
    private async Task<long> GetLogTableSizeMbAsync()
    {
        try
        {
            // Integer division truncates to whole megabytes: 1,572,864 bytes reports 1 MB.
            return await DB.Context.Default.ExecutionLogs_GetSizeAsync() / (1024 * 1024);
        }
        catch (Exception ex)
        {
            this.LogWarning("Could not calculate Execution Log table size: " + ex);
        }

        return 0;
    }
}
