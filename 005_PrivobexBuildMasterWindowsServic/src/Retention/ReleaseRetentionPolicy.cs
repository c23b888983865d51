/*
 * Purges the releases this retention policy selects, one at a time, through a single database
 * context. In simulation mode each release is only logged, and no data is purged.
 */
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Retention;

internal sealed class ReleaseRetentionPolicy : RetentionPolicyBase
{
    public ReleaseRetentionPolicy(Data.Tables.RetentionPolicies_Extended policy)
        : base(policy)
    {
    }

    public override async Task PurgeAsync(CancellationToken cancellationToken)
    {
        using var db = new DB.Context() { Timeout = 1000 };

        var releases = await db.RetentionPolicies_GetReleasesToPurgeAsync(this.Policy.RetentionPolicy_Id);
        foreach (var release in releases)
        {
            this.LogDebug($"Purging release (App={release.Application_Name},Rel={release.Release_Name})...");
            // Simulation is a settable property of the base class; the debug line above is written
            // in both modes.
            if (!this.Simulation)
            {
                await db.Releases_PurgeReleaseDataAsync(release.Application_Id, release.Release_Number);
            }
        }
    }
}
