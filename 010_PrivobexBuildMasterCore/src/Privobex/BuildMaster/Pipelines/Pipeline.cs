using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.EventListeners;
using Privobex.BuildMaster.Infrastructure;
using Privobex.BuildMaster.Pipelines.Events;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.PromotionRequirements;

namespace Privobex.BuildMaster.Pipelines
{
    /// <summary>
    /// The stages a build goes through, what each one deploys and what it needs; stored as JSON in a raft item.
    /// </summary>
    public sealed partial class Pipeline
    {
        private static readonly JsonSerializerSettings JsonSettings = new()
        {
            SerializationBinder = new ListenerBinder(),
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.Indented,
            Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() }
        };

        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>A CSS color shown behind the pipeline's name.</summary>
        public string Color { get; set; }
        /// <summary>Builds must be deployed to the stages in order.</summary>
        public bool EnforceStageSequence { get; set; } = true;
        /// <summary>An inactive pipeline is kept but marked as no longer used.</summary>
        public bool Active { get; set; } = true;
        public List<PipelineStage> Stages { get; set; } = [];
        [JsonProperty(ItemTypeNameHandling = TypeNameHandling.Auto)]
        public List<PipelineEventListener> EventListeners { get; set; } = [];
        public List<TemplateVariable> TemplateVariables { get; set; } = [];
        public Dictionary<string, VariableValueJsonModel> Variables { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public ReleaseDatePrompt[] ReleaseDatePrompts { get; set; } = [];
        /// <summary>Days from one release's target date to the next's.</summary>
        public int? ReleaseIterationDays { get; set; }
        public PostDeploymentOptions PostDeploymentOptions { get; set; } = new();

        public PipelineStage TryGetStage(string stageName) => this.Stages.TryGetStage(stageName);

        /// <summary>Moves the stage to the position (0 is first); a position past the end makes it last.</summary>
        public void ResequenceStage(PipelineStage stage, int newIndex) => Resequence(this.Stages, stage, newIndex);
        /// <summary>Moves the target within its stage to the position (0 is first); a position past the end makes it last.</summary>
        public void ResequenceTarget(PipelineStage stage, PipelineStageTarget target, int newIndex) => Resequence(stage.Targets, target, newIndex);

        private static void Resequence<T>(List<T> items, T item, int newIndex)
        {
            if (!items.Remove(item))
                throw new ArgumentException("The item is not in the list.", nameof(item));
            items.Insert(Math.Clamp(newIndex, 0, items.Count), item);
        }
        /// <summary>The stage after the named one (the first stage when no name is given), or null.</summary>
        public PipelineStage TryGetNextStage(string stageName)
        {
            if (string.IsNullOrEmpty(stageName))
                return this.Stages.FirstOrDefault();
            int index = this.Stages.FindIndex(s => string.Equals(s.Name, stageName, StringComparison.OrdinalIgnoreCase));
            return index >= 0 && index + 1 < this.Stages.Count ? this.Stages[index + 1] : null;
        }
        public PipelineStage TryGetNextStage(PipelineStage stage) => this.TryGetNextStage(stage?.Name);

        /// <summary>What a stage's target runs where, as "Deploy in Production on web1, web2"; null when there's no such target.</summary>
        public string TryDescribeTarget(string stageName, int targetIndex)
        {
            var targets = this.TryGetStage(stageName)?.Targets;
            if (targets == null || targetIndex < 0 || targetIndex >= targets.Count)
                return null;

            var target = targets[targetIndex];
            var where = target.DefaultServerContext switch
            {
                DefaultTargetServerContext.SpecificServersByName => " on " + string.Join(", ", target.ServerNames ?? []),
                DefaultTargetServerContext.AllActiveServersWithRole => " on " + string.Join(", ", target.ServerRoleNames ?? []) + " servers",
                DefaultTargetServerContext.AllActiveServersInEnvironment => " on all servers",
                DefaultTargetServerContext.ServerPool => " on a server from " + string.Join(", ", target.ServerRoleNames ?? []),
                _ => string.Empty
            };
            return target.ScriptId + (string.IsNullOrEmpty(target.EnvironmentName) ? string.Empty : " in " + target.EnvironmentName) + where;
        }

        /// <summary>Whether the pipeline uses the issue tracker: listeners that close versions or move issues, or a gate that checks issues.</summary>
        public bool IsIssueTrackerInclused() =>
            this.EventListeners.Any(l => l is CloseVersionEventListener or TransitionIssuesEventListener)
            || this.Stages.Any(s => s.Gate.AutomatedChecks.Issues.Closed || s.Gate.AutomatedChecks.Issues.Statuses.Count > 0);

        public IEnumerable<TemplateVariable> GetReleaseVariables() => this.TemplateVariables.Where(v => v.Usage.HasFlag(TemplateVariableUsage.Release));
        public IEnumerable<TemplateVariable> GetBuildVariables() => this.TemplateVariables.Where(v => v.Usage.HasFlag(TemplateVariableUsage.Build));
        /// <summary>The variables prompted for when deploying to the stage: those for every stage, and those for it.</summary>
        public IEnumerable<TemplateVariable> GetDeployVariables(string stageName) => this.TemplateVariables.Where(
            v => (v.Usage.HasFlag(TemplateVariableUsage.Deploy) || v.Usage.HasFlag(TemplateVariableUsage.ExecutionParameter))
            && (v.PipelineStageNames == null || v.PipelineStageNames.Count == 0 || v.PipelineStageNames.Contains(stageName, StringComparer.OrdinalIgnoreCase)));

        public string ToJson() => JsonConvert.SerializeObject(this, JsonSettings);

        /// <summary>Reads a pipeline from its JSON; a pipeline without a name takes the raft item's.</summary>
        public static Pipeline CreateFromJson(string json, string name = null)
        {
            var pipeline = JsonConvert.DeserializeObject<Pipeline>(json, JsonSettings) ?? throw new JsonSerializationException("The pipeline is empty.");
            if (string.IsNullOrEmpty(pipeline.Name))
                pipeline.Name = name;
            pipeline.Stages ??= [];
            pipeline.EventListeners ??= [];
            pipeline.TemplateVariables ??= [];
            pipeline.ReleaseDatePrompts ??= [];
            pipeline.PostDeploymentOptions ??= new();
            foreach (var stage in pipeline.Stages)
            {
                stage.Targets ??= [];
                stage.Gate ??= new();
            }
            return pipeline;
        }

        /// <summary>What a pipeline's validation needs from the database; loaded once for checking many pipelines.</summary>
        public sealed class ExternalData
        {
            internal HashSet<string> Environments { get; init; }
            internal HashSet<string> Servers { get; init; }
            internal HashSet<string> ServerRoles { get; init; }
        }

        public static ExternalData GetExternalDataForValidation(ApplicationId applicationId)
        {
            var infrastructure = DB.Infrastructure_GetInfrastructure();
            return new ExternalData
            {
                Environments = new(infrastructure.Environments_Extended.Select(e => e.Environment_Name), StringComparer.OrdinalIgnoreCase),
                Servers = new(infrastructure.Servers.Select(s => s.Server_Name), StringComparer.OrdinalIgnoreCase),
                ServerRoles = new(infrastructure.ServerRoles_Extended.Select(r => r.ServerRole_Name), StringComparer.OrdinalIgnoreCase)
            };
        }

        /// <summary>
        /// Errors make the pipeline unusable (no stages, stages named twice, targets naming infrastructure that
        /// doesn't exist); warnings point at what will likely not work as meant.
        /// </summary>
        public PipelineValidationResults ValidatePipeline(RaftItemId pipelineId, ExternalData externalData = null)
        {
            externalData ??= GetExternalDataForValidation(pipelineId?.ApplicationId ?? default);
            var errors = new List<string>();
            var warnings = new List<string>();

            if (this.Stages.Count == 0)
                errors.Add("The pipeline has no stages.");
            foreach (var name in this.Stages.GroupBy(s => s.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key))
                errors.Add($"More than one stage is named \"{name}\".");

            foreach (var stage in this.Stages)
            {
                if (string.IsNullOrWhiteSpace(stage.Name))
                    errors.Add("A stage has no name.");
                if (stage.Targets.Count == 0)
                    warnings.Add($"Stage {stage.Name} has no targets, so deploying to it runs nothing.");
                foreach (var target in stage.Targets)
                {
                    if (string.IsNullOrEmpty(target.ScriptId))
                        errors.Add($"A target in stage {stage.Name} has no script.");
                    if (!string.IsNullOrEmpty(target.EnvironmentName) && !target.EnvironmentName.Contains('$') && !externalData.Environments.Contains(target.EnvironmentName))
                        errors.Add($"Stage {stage.Name} targets environment {target.EnvironmentName}, which does not exist.");
                    foreach (var server in target.ServerNames ?? [])
                    {
                        if (!server.Contains('$') && !server.Equals("localhost", StringComparison.OrdinalIgnoreCase) && !externalData.Servers.Contains(server))
                            errors.Add($"Stage {stage.Name} targets server {server}, which does not exist.");
                    }
                    foreach (var role in target.ServerRoleNames ?? [])
                    {
                        if (!role.Contains('$') && !externalData.ServerRoles.Contains(role))
                            errors.Add($"Stage {stage.Name} targets server role {role}, which does not exist.");
                    }
                    if (target.DefaultServerContext == DefaultTargetServerContext.SpecificServersByName && (target.ServerNames == null || target.ServerNames.Count == 0))
                        warnings.Add($"A target in stage {stage.Name} targets specific servers but names none.");
                    if (target.DefaultServerContext == DefaultTargetServerContext.AllActiveServersWithRole && (target.ServerRoleNames == null || target.ServerRoleNames.Count == 0))
                        warnings.Add($"A target in stage {stage.Name} targets server roles but names none.");
                }
            }

            foreach (var listener in this.EventListeners)
            {
                foreach (var stageName in listener.PipelineStageNames ?? [])
                {
                    if (this.TryGetStage(stageName) == null)
                        warnings.Add($"An event listener names stage {stageName}, which is not in the pipeline.");
                }
            }

            return new PipelineValidationResults(errors, warnings);
        }

        /// <summary>
        /// Writes pipeline event listeners' types by their short name, and a stage's event listeners' and automatic approvals' by their full name;
        /// reads no other types.
        /// </summary>
        private sealed class ListenerBinder : ISerializationBinder
        {
            public void BindToName(Type serializedType, out string assemblyName, out string typeName)
            {
                assemblyName = null;
                typeName = serializedType.IsSubclassOf(typeof(PipelineEventListener)) ? serializedType.Name : serializedType.FullName;
            }

            public Type BindToType(string assemblyName, string typeName)
            {
                var type = typeof(PipelineEventListener).Assembly.GetType(typeof(PipelineEventListener).Namespace + "." + typeName);
                if (type != null && type.IsSubclassOf(typeof(PipelineEventListener)) && !type.IsAbstract)
                    return type;
                type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName, false)).FirstOrDefault(t => t != null);
                if (type != null && (type.IsSubclassOf(typeof(EventListenerBase)) || type.IsSubclassOf(typeof(PromotionRequirement))) && !type.IsAbstract)
                    return type;
                throw new JsonSerializationException($"\"{typeName}\" is not an event listener or promotion requirement.");
            }
        }
    }

    public sealed class PipelineValidationResults
    {
        public PipelineValidationResults(IReadOnlyList<string> errors, IReadOnlyList<string> warnings)
        {
            this.Errors = errors;
            this.Warnings = warnings;
        }

        public IReadOnlyList<string> Errors { get; }
        public IReadOnlyList<string> Warnings { get; }
        public bool Valid => this.Errors.Count == 0;
        public bool ValidNoWarnings => this.Errors.Count == 0 && this.Warnings.Count == 0;
    }
}
