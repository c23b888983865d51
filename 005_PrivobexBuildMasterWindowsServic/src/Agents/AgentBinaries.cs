/*
 * Gives the content digest of the Windows and Linux x64 agent packages and builds those packages
 * from the "agents/<os>" folder under the application base directory. Each digest property returns
 * the value cached in its volatile field. When nothing is cached yet, it builds the package
 * through GetAgentUpdatePackage, stores its ContentDigest and disposes the package. Two threads
 * reading at the same moment before the cache is filled may each compute the digest.
 */
using System;
using System.IO;
using Privobex.Agents;

#nullable enable

namespace Privobex.BuildMaster.Windows.ServiceApplication.Agents;

internal static class AgentBinaries
{
    private static volatile string? privobexAgentWin64Hash;
    private static volatile string? privobexAgentLinux64Hash;

    public static string Win64Digest
    {
        get
        {
            var hash = privobexAgentWin64Hash;
            if (hash != null)
                return hash;

            return ComputeAgentPackageDigest(PrivobexAgentPlatform.Windows);
        }
    }
    public static string Linux64Digest
    {
        get
        {
            var hash = privobexAgentLinux64Hash;
            if (hash != null)
                return hash;

            return ComputeAgentPackageDigest(PrivobexAgentPlatform.Linux);
        }
    }

    /// <summary>
    /// The cached digest for the platform goes along with the directory; it is null until that
    /// platform's digest property has been read once. Any platform other than Windows or Linux
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    public static AgentUpdatePackage GetAgentUpdatePackage(PrivobexAgentPlatform platform)
    {
        (string os, string? hash) = platform switch
        {
            PrivobexAgentPlatform.Windows => ("win-x64", privobexAgentWin64Hash),
            PrivobexAgentPlatform.Linux => ("linux-x64", privobexAgentLinux64Hash),
            _ => throw new ArgumentOutOfRangeException(nameof(platform))
        };
        string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "agents", os);
        return AgentUpdatePackage.FromDeduplicatedDirectory(dir, AppContext.BaseDirectory, hash);
    }

    private static string ComputeAgentPackageDigest(PrivobexAgentPlatform platform)
    {
        // The package is disposed when this method returns, after its digest has been copied into
        // the cache field.
        using var agentUpdatePackage = GetAgentUpdatePackage(platform);
        if (platform == PrivobexAgentPlatform.Windows)
            privobexAgentWin64Hash = agentUpdatePackage.ContentDigest;
        else if (platform == PrivobexAgentPlatform.Linux)
            privobexAgentLinux64Hash = agentUpdatePackage.ContentDigest;
        return agentUpdatePackage.ContentDigest;
    }
}
