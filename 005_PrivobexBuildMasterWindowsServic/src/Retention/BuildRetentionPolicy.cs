/*
 * Purges the data of every build the database selects for this policy, one build at a time over a
 * single connection, checking for cancellation before each; in simulation mode each build is only
 * logged.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Retention;

internal sealed class BuildRetentionPolicy(RetentionPolicies_Extended policy) : RetentionPolicyBase(policy)
{
    public override async Task PurgeAsync(CancellationToken cancellationToken)
    {
        using var db = new DB.Context { Timeout = 1000 };

        var builds = await db.RetentionPolicies_GetBuildsToPurgeAsync(Policy.RetentionPolicy_Id);
        foreach (var build in builds)
        {
            cancellationToken.ThrowIfCancellationRequested();

            this.LogDebug($"Purging build (App={build.Application_Name},Rel={build.Release_Name},Bld={build.Build_Number})...");
            if (!this.Simulation)
                await db.Builds_PurgeBuildDataAsync(build.Build_Id);
        }
    }
}
