using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.RetentionPolicies
{
    public static class RetentionPolicyExtensions
    {
        /// <summary>
        /// The policy's name; a policy without one is named by what it purges (purge type R releases,
        /// B builds, L execution logs, A artifacts) and its id.
        /// </summary>
        public static string GetFriendlyName(this RetentionPolicies_Extended policy)
        {
            if (!string.IsNullOrWhiteSpace(policy.RetentionPolicy_Name))
                return policy.RetentionPolicy_Name;

            var purges = policy.PurgeType_Code?.ToUpperInvariant() switch
            {
                "R" => "Releases",
                "B" => "Builds",
                "L" => "Execution logs",
                "A" => "Artifacts",
                _ => "Unknown"
            };
            return $"{purges} retention policy (ID={policy.RetentionPolicy_Id})";
        }
    }
}
