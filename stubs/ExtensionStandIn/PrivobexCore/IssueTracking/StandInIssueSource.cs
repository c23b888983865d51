// Stands in for an issue source that the extension supplied: the issues of an application come from a project of the
// issue tracker stand-in (stubs/IssueTrackerStandIn), read through that project's secure resource.
using System.ComponentModel;
using Privobex.Documentation;
using Privobex.Extensibility.IssueSources;

namespace PrivobexCore.IssueTracking;

[DisplayName("Issue Tracker Stand-in")]
[Description("Issues of a project on the issue tracker stand-in.")]
public sealed class StandInIssueSource : IssueSource
{
    public override IReadOnlyCollection<Type> CompatibleResources => [typeof(StandInIssueTrackerProject)];

    public override RichDescription GetDescription() => new("Issues of ", new Hilite(this.ResourceName ?? "(no project)"), " on the issue tracker stand-in");
}
