// Stands in for an issue tracker service that the extension supplied: the issue tracker stand-in of
// stubs/IssueTrackerStandIn, whose projects are grouped in namespaces and whose issues belong to versions.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Privobex.Extensibility.IssueTrackers;

namespace PrivobexCore.IssueTracking;

[DisplayName("Issue Tracker Stand-in")]
[Description("Issues of a project on the issue tracker stand-in.")]
public sealed class StandInIssueTrackerService : IssueTrackerService
{
    public override string ServiceName => "Issue Tracker Stand-in";
    public override Type CredentialType => typeof(StandInIssueTrackerCredentials);
    public override Type ProjectType => typeof(StandInIssueTrackerProject);
    public override string ApiUrlDisplayName => "Tracker URL";
    public override string ApiUrlPlaceholderText => "e.g. http://127.0.0.1:5060/";
    public override string DefaultVersionFieldName => "version";

    public override async IAsyncEnumerable<string> GetNamespacesAsync(IIssueTrackerServiceCredentials credentials, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var client = new StandInTrackerClient((StandInIssueTrackerCredentials)credentials);
        foreach (var ns in await client.GetNamespacesAsync(cancellationToken))
            yield return ns;
    }

    public override async IAsyncEnumerable<string> GetProjectNamesAsync(IIssueTrackerServiceCredentials credentials, string serviceNamespace, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var client = new StandInTrackerClient((StandInIssueTrackerCredentials)credentials);
        foreach (var name in await client.GetProjectNamesAsync(serviceNamespace, cancellationToken))
            yield return name;
    }

    /// <summary>The page asks by project name alone: a project of that name in any namespace is reachable.</summary>
    public override async ValueTask<bool> ValidateProjectAsync(IIssueTrackerServiceCredentials credentials, string projectName, CancellationToken cancellationToken = default)
    {
        using var client = new StandInTrackerClient((StandInIssueTrackerCredentials)credentials);
        foreach (var ns in await client.GetNamespacesAsync(cancellationToken))
        {
            if ((await client.GetProjectNamesAsync(ns, cancellationToken)).Contains(projectName, StringComparer.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}
