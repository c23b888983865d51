using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Privobex.BuildMaster.Extensibility.EventListeners;
using Privobex.BuildMaster.Infrastructure;
using Privobex.Documentation;
using Privobex.Extensibility.PromotionRequirements;

namespace Privobex.BuildMaster.Pipelines
{
    /// <summary>A stage of a pipeline: what a build must pass to enter it, and what deploying to it runs.</summary>
    public sealed class PipelineStage
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public List<PipelineStageTarget> Targets { get; set; } = [];
        public TargetExecutionMode TargetExecutionMode { get; set; }
        /// <summary>Promote to the next stage on its own once deployment here succeeds.</summary>
        public bool AutoPromote { get; set; }
        /// <summary>Null when the pipeline doesn't say (the same as false).</summary>
        public bool? AllowMultipleActiveBuilds { get; set; }
        public PipelineStageGate Gate { get; set; } = new();
        [JsonProperty(ItemTypeNameHandling = TypeNameHandling.Auto)]
        public List<EventListenerBase> PostDeploymentEventListeners { get; set; } = [];
        /// <summary>OtterScript run before deploying to the stage (see <see cref="PrePostScript"/>).</summary>
        public List<string> PreDeploymentSteps { get; set; } = [];
        public List<PostDeploymentStep> PostDeploymentSteps { get; set; } = [];
        public Dictionary<string, VariableValueJsonModel> Variables { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Something a stage deploys: a script run on a set of servers in an environment.</summary>
    public sealed class PipelineStageTarget
    {
        public string ScriptId { get; set; }
        public string EnvironmentName { get; set; }
        public DefaultTargetServerContext DefaultServerContext { get; set; }
        public List<string> ServerNames { get; set; } = [];
        public List<string> ServerRoleNames { get; set; } = [];
        /// <summary>Parallel across servers when set to <see cref="TargetExecutionMode.Parallel"/>; otherwise one server at a time.</summary>
        public TargetExecutionMode? TargetServerExecutionMode { get; set; }
        /// <summary>Targets with the same positive grouping run side by side in a sequential stage.</summary>
        public int? ParallelGrouping { get; set; }
    }

    /// <summary>What a build needs before it may enter a stage.</summary>
    public sealed class PipelineStageGate
    {
        public List<UserApproval> UserApprovals { get; set; } = [];
        public List<GroupApproval> GroupApprovals { get; set; } = [];
        public List<DeploymentWindow> DeploymentWindows { get; set; } = [];
        /// <summary>Approvals that a check gives on its own (e.g. an issue tracker's or a CI server's status).</summary>
        [JsonProperty(ItemTypeNameHandling = TypeNameHandling.Auto)]
        public List<PromotionRequirement> AutomaticApprovals { get; set; } = [];
        public AutomatedChecks AutomatedChecks { get; set; } = new();

        [JsonIgnore]
        public bool HasManualApprovals => this.UserApprovals.Count > 0 || this.GroupApprovals.Count > 0;
        [JsonIgnore]
        public bool HasApprovals => this.HasManualApprovals || this.AutomaticApprovals.Count > 0 || this.AutomatedChecks.HasAutomatedChecks;
    }

    /// <summary>An approval that one named user must give.</summary>
    public sealed class UserApproval
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }

    /// <summary>An approval that a number of members of a group must give.</summary>
    public sealed class GroupApproval
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int Count { get; set; } = 1;
    }

    /// <summary>A time of day (and optionally days of the week) when deployments to a stage may start.</summary>
    public sealed class DeploymentWindow
    {
        /// <summary>Day names; none means every day.</summary>
        public string[] Days { get; set; }
        /// <summary>Local time of day, as <see cref="TimeOnly"/> text.</summary>
        public string StartTime { get; set; }
        public string EndTime { get; set; }

        /// <summary>Today's start, in UTC.</summary>
        [JsonIgnore]
        public DateTime? Start => ToUtcToday(this.StartTime);
        [JsonIgnore]
        public DateTime? End => ToUtcToday(this.EndTime);

        public RichDescription GetDescription() => new(
            "from ", new Hilite(this.StartTime), " to ", new Hilite(this.EndTime),
            this.Days?.Length > 0 ? " on " : " every day", this.Days?.Length > 0 ? new Hilite(string.Join(", ", this.Days)) : null);

        private static DateTime? ToUtcToday(string time) => TimeOnly.TryParse(time, out var t) ? DateTime.Today.Add(t.ToTimeSpan()).ToUniversalTime() : null;
    }

    /// <summary>Checks a build must pass, without anyone approving, to enter a stage.</summary>
    public sealed class AutomatedChecks
    {
        public UnitTestRequirements Tests { get; set; }
        public Issues Issues { get; set; } = new();
        /// <summary>Variables that must have a value ($Name) or a given value ($Name=value), one per line.</summary>
        public string Variables { get; set; }
        public bool PackageOpenIssues { get; set; }
        public bool PackageUnstable { get; set; }

        [JsonIgnore]
        public bool HasAutomatedChecks => this.Tests != UnitTestRequirements.Ignore || this.Issues.Closed || this.Issues.Statuses.Count > 0
            || !string.IsNullOrWhiteSpace(this.Variables) || this.PackageOpenIssues || this.PackageUnstable;
    }

    /// <summary>The state that a release's issues must be in: closed, or in one of the statuses.</summary>
    public sealed class Issues
    {
        public bool Closed { get; set; }
        public IReadOnlyList<string> Statuses { get; set; } = [];
    }

    /// <summary>A date asked for when a release is created (e.g. a target date), some days after the previous one.</summary>
    public sealed class ReleaseDatePrompt
    {
        public string Name { get; set; }
        public int? DefaultStartDays { get; set; }
        public int? DefaultDuration { get; set; }
    }

    /// <summary>What happens to the release once a build completes the pipeline.</summary>
    public sealed class PostDeploymentOptions
    {
        public bool DeployRelease { get; set; }
        public bool CancelReleases { get; set; }
        public bool CreateRelease { get; set; }
    }

    public static class PipelineStageExtensions
    {
        /// <summary>The stage with the name (any case), or null.</summary>
        public static PipelineStage TryGetStage(this IEnumerable<PipelineStage> stages, string name) => stages?.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
    }
}
