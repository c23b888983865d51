// Stands in for an issue tracker project that the extension supplied: a project of the issue tracker stand-in
// (stubs/IssueTrackerStandIn), whose issues a release takes by the version that the release maps to.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Privobex.BuildMaster.IssueTracking;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.IssueTrackers;

namespace PrivobexCore.IssueTracking;

[DisplayName("Issue Tracker Stand-in Project")]
[Description("A project on the issue tracker stand-in.")]
public sealed class StandInIssueTrackerProject : IssueTrackerProject
{
    public override IReadOnlyCollection<Type> CompatibleCredentials => [typeof(StandInIssueTrackerCredentials)];

    public override async Task<IReadOnlyList<IssueTrackerVersion>> GetRecentVersionsAsync(ICredentialResolutionContext context, int count, CancellationToken cancellationToken = default)
    {
        using var client = this.CreateClient(context);
        return (await client.GetVersionsAsync(this.Namespace, this.ProjectName, cancellationToken)).Take(count).Select(v => new IssueTrackerVersion(v.Name, v.Closed)).ToList();
    }

    public override async Task EnsureVersionAsync(IssueTrackerVersion version, ICredentialResolutionContext context, CancellationToken cancellationToken = default)
    {
        using var client = this.CreateClient(context);
        await client.PutVersionAsync(this.Namespace, this.ProjectName, version.Version, version.IsClosed, cancellationToken);
        this.LogInformation($"Version {version.Version} is {(version.IsClosed ? "closed" : "open")}.");
    }

    /// <summary>The release's version: the mapping expression evaluated for the release ($ReleaseNumber when none is set).</summary>
    public override async Task<IssueTrackerQueryFilter> CreateQueryFilterAsync(IVariableEvaluationContext context)
        => new StandInQueryFilter((await ProcessedString.Parse(string.IsNullOrEmpty(this.SimpleVersionMappingExpression) ? "$ReleaseNumber" : this.SimpleVersionMappingExpression).EvaluateValueAsync(context)).AsString());

    public override async IAsyncEnumerable<IIssueTrackerIssue> EnumerateIssuesAsync(IIssuesEnumerationContext context, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var client = this.CreateClient(CredentialContext(context));
        foreach (var issue in await client.GetIssuesAsync(this.Namespace, this.ProjectName, ((StandInQueryFilter)context.Filter).Version, cancellationToken))
            yield return issue;
    }

    public override async Task TransitionIssuesAsync(string fromStatus, string toStatus, string comment, IIssuesEnumerationContext context, CancellationToken cancellationToken = default)
    {
        using var client = this.CreateClient(CredentialContext(context));
        foreach (var issue in await client.GetIssuesAsync(this.Namespace, this.ProjectName, ((StandInQueryFilter)context.Filter).Version, cancellationToken))
        {
            if (fromStatus != null && !string.Equals(issue.Status, fromStatus, StringComparison.OrdinalIgnoreCase))
                continue;
            this.LogInformation($"Changing the status of {issue.Id} from {issue.Status} to {toStatus}...");
            await client.SetStatusAsync(this.Namespace, this.ProjectName, issue.Id, toStatus, comment, cancellationToken);
        }
    }

    private StandInTrackerClient CreateClient(ICredentialResolutionContext context)
        => new(this.GetCredentials(context) as StandInIssueTrackerCredentials ?? throw new InvalidOperationException($"The project {this.FullProjectName()} has no issue tracker stand-in credentials \"{this.CredentialName}\"."));

    /// <summary>The credentials are those of the application (and environment) that the issues are read for.</summary>
    private static ICredentialResolutionContext CredentialContext(IIssuesEnumerationContext context)
        => context is IssuesEnumerationContext { Context: { } c } ? new CredentialResolutionContext(c.ApplicationId, c.EnvironmentId) : CredentialResolutionContext.None;

    private sealed class StandInQueryFilter(string version) : IssueTrackerQueryFilter
    {
        public string Version { get; } = version;
    }
}
