using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static Task<List<RetentionPolicies_Extended>> RetentionPolicies_GetRetentionPoliciesAsync(bool? manualOnly) => Context.Default.RetentionPolicies_GetRetentionPoliciesAsync(manualOnly);
    public static Task<List<BuildArtifacts_Extended>> RetentionPolicies_GetArtifactsToPurgeAsync(int retentionPolicyId) => Context.Default.RetentionPolicies_GetArtifactsToPurgeAsync(retentionPolicyId);
    public static Task<RetentionPolicies_Extended> RetentionPolicies_GetRetentionPolicyAsync(int? retentionPolicyId) => Context.Default.RetentionPolicies_GetRetentionPolicyAsync(retentionPolicyId);
    public static Task<int> RetentionPolicies_CreateOrUpdateRetentionPolicyAsync(int? retentionPolicyId, string retentionPolicyName, string purgeTypeCode, int? purgeInEnvironmentId, int? retentionSize, YNIndicator purgeOrphanedArtifacts, int? purgeWindowStartMinutes, int? purgeWindowDurationMinutes, YNIndicator active)
        => Context.Default.RetentionPolicies_CreateOrUpdateRetentionPolicyAsync(retentionPolicyId, retentionPolicyName, purgeTypeCode, purgeInEnvironmentId, retentionSize, purgeOrphanedArtifacts, purgeWindowStartMinutes, purgeWindowDurationMinutes, active);
    public static Task RetentionPolicies_DeleteRetentionPolicyAsync(int retentionPolicyId) => Context.Default.RetentionPolicies_DeleteRetentionPolicyAsync(retentionPolicyId);

    partial class Context
    {
        /// <summary>Active policies (run on the timer) for false, inactive ones (run by hand) for true, all for null.</summary>
        public Task<List<RetentionPolicies_Extended>> RetentionPolicies_GetRetentionPoliciesAsync(bool? manualOnly) => this.RowsAsync<RetentionPolicies_Extended>("RetentionPolicies_GetRetentionPolicies", manualOnly);
        public async Task<RetentionPolicies_Extended> RetentionPolicies_GetRetentionPolicyAsync(int? retentionPolicyId) => (await this.RowsAsync<RetentionPolicies_Extended>("RetentionPolicies_GetRetentionPolicy", retentionPolicyId)).FirstOrDefault();
        /// <summary>Creates a policy (retentionPolicyId null) or changes one; the policy's id.</summary>
        public Task<int> RetentionPolicies_CreateOrUpdateRetentionPolicyAsync(int? retentionPolicyId, string retentionPolicyName, string purgeTypeCode, int? purgeInEnvironmentId, int? retentionSize, YNIndicator purgeOrphanedArtifacts, int? purgeWindowStartMinutes, int? purgeWindowDurationMinutes, YNIndicator active)
            => this.ScalarAsync<int>("RetentionPolicies_CreateOrUpdateRetentionPolicy", retentionPolicyId, retentionPolicyName, purgeTypeCode, purgeInEnvironmentId, retentionSize, purgeOrphanedArtifacts, purgeWindowStartMinutes, purgeWindowDurationMinutes, active);
        public Task RetentionPolicies_DeleteRetentionPolicyAsync(int retentionPolicyId) => this.CallAsync("RetentionPolicies_DeleteRetentionPolicy", retentionPolicyId);

        /// <summary>Deployed or cancelled releases beyond the newest the policy keeps per application, oldest first.</summary>
        public Task<List<Releases_Extended>> RetentionPolicies_GetReleasesToPurgeAsync(int retentionPolicyId) => this.RowsAsync<Releases_Extended>("RetentionPolicies_GetReleasesToPurge", retentionPolicyId);
        /// <summary>Deployed or rejected builds beyond the newest the policy keeps per release, oldest first.</summary>
        public Task<List<Builds_Extended>> RetentionPolicies_GetBuildsToPurgeAsync(int retentionPolicyId) => this.RowsAsync<Builds_Extended>("RetentionPolicies_GetBuildsToPurge", retentionPolicyId);
        /// <summary>Deployed or rejected builds with logged executions (in the policy's environment, if any), oldest first.</summary>
        public Task<List<Builds_Extended>> RetentionPolicies_GetBuildsWithLogsToPurgeAsync(int retentionPolicyId) => this.RowsAsync<Builds_Extended>("RetentionPolicies_GetBuildsWithLogsToPurge", retentionPolicyId);
        /// <summary>Artifacts of deployed or rejected builds, oldest first.</summary>
        public Task<List<BuildArtifacts_Extended>> RetentionPolicies_GetArtifactsToPurgeAsync(int retentionPolicyId) => this.RowsAsync<BuildArtifacts_Extended>("RetentionPolicies_GetArtifactsToPurge", retentionPolicyId);
        /// <summary>The size in bytes of the execution logs there are now (entries and scopes).</summary>
        public Task<long> ExecutionLogs_GetSizeAsync() => this.ScalarAsync<long>("ExecutionLogs_GetSize");
    }
}
