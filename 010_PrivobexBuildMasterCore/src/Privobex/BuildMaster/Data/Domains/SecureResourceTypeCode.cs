using System;
using Privobex.Extensibility.CIServers;
using Privobex.Extensibility.Git;
using Privobex.Extensibility.IssueTrackers;

namespace Privobex.BuildMaster.Data.Domains
{
    /// <summary>
    /// ResourceType_Code of SecureResources: the kind of resource that the connection pages look resources up by
    /// (Git repositories "R", CI projects "C", issue-tracker projects "I"); other resources have none.
    /// </summary>
    public static class SecureResourceTypeCode
    {
        public const string GitRepository = "R";
        public const string CIProject = "C";
        public const string IssueTrackerProject = "I";

        public static string FromType(Type resourceType)
        {
            if (resourceType.IsAssignableTo(typeof(Privobex.Extensibility.Git.GitRepository)))
                return GitRepository;
            if (resourceType.IsAssignableTo(typeof(Privobex.Extensibility.CIServers.CIProject)))
                return CIProject;
            if (resourceType.IsAssignableTo(typeof(Privobex.Extensibility.IssueTrackers.IssueTrackerProject)))
                return IssueTrackerProject;
            return null;
        }
    }
}
