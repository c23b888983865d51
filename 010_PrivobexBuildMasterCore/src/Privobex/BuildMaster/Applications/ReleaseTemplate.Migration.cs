using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Privobex.BuildMaster.GeneralExecutions;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.Diagnostics;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Applications
{
    /// <summary>Which deployables a release made from a template starts with.</summary>
    public enum DefaultDeployableOption
    {
        /// <summary>Those of the application's latest release.</summary>
        FromPreviousRelease,
        /// <summary>Those of the latest release made from the same template.</summary>
        FromPreviousReleaseWithTemplate,
        /// <summary>The deployables listed in the template, at the referenced release of each imported one.</summary>
        SpecificVersions
    }

    /// <summary>What is wrong with a release template (errors) and what will likely cause trouble (warnings).</summary>
    public sealed class ReleaseTemplateValidationResult(IEnumerable<string> errors, IEnumerable<string> warnings)
    {
        public IReadOnlyList<string> Errors { get; } = (errors ?? []).ToList();
        public IReadOnlyList<string> Warnings { get; } = (warnings ?? []).ToList();
        public bool Valid => this.Errors.Count == 0;
        public bool ValidNoWarnings => this.Errors.Count == 0 && this.Warnings.Count == 0;
    }

    /// <summary>How many release templates there were, how many were (or would be) merged, and into how many pipelines.</summary>
    public sealed class ReleaseTemplateMigrationResult
    {
        public int TotalTemplates { get; internal set; }
        public int MigratedTemplates { get; internal set; }
        public int TargetedPipelines { get; internal set; }
        /// <summary>Some templates can't be merged (unreadable, no pipeline, or variables that conflict with the pipeline's).</summary>
        public bool HasWarnings => this.MigratedTemplates < this.TotalTemplates;
    }

    partial class ReleaseTemplate
    {
        public ReleaseTemplateValidationResult ValidateTemplate()
        {
            var errors = new List<string>();
            var warnings = new List<string>();
            if (string.IsNullOrWhiteSpace(this.Pipeline))
                errors.Add("The template names no pipeline.");
            foreach (var variable in this.TemplateVariables ?? [])
            {
                if (string.IsNullOrWhiteSpace(variable?.Name))
                    errors.Add("A variable has no name.");
                else if (variable.Type == Privobex.Extensibility.VariableTemplates.VariableTemplateType.List && (variable.ListValues == null || variable.ListValues.Length == 0))
                    warnings.Add($"The list variable {variable.Name} has no values to choose from.");
            }
            foreach (var name in (this.TemplateVariables ?? []).Where(v => !string.IsNullOrWhiteSpace(v?.Name)).GroupBy(v => v.Name, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key))
                errors.Add($"The variable {name} is defined more than once.");
            if (this.DefaultDeployableOption == DefaultDeployableOption.SpecificVersions && (this.Deployables == null || this.Deployables.Count == 0))
                warnings.Add("Specific deployable versions are chosen, but the template lists no deployables.");
            return new ReleaseTemplateValidationResult(errors, warnings);
        }

        /// <summary>
        /// Merges the release templates of the applications (all, when none are given) and, with <paramref name="includeGlobal"/>,
        /// the global ones into the pipelines they use: each template variable that the pipeline lacks is added to it as a
        /// release variable. A template whose variable the pipeline defines otherwise conflicts, and is left alone unless
        /// <paramref name="force"/> (the pipeline's own definition is kept). With <paramref name="dryRun"/> only the log says
        /// what would change; otherwise the pipelines are written and, with <paramref name="deleteTemplates"/>, the merged
        /// templates deleted.
        /// </summary>
        public static ReleaseTemplateMigrationResult Migrate(int[] applicationIds, bool includeGlobal, bool dryRun, bool deleteTemplates, bool force, ILogSink log)
        {
            var scopes = (applicationIds?.Length > 0 ? applicationIds : ApplicationCache.GetApplications(true).Select(a => a.Application_Id))
                .Select(id => (ApplicationId)id).ToList();
            if (includeGlobal)
                scopes.Add(ApplicationId.Global);

            var result = new ReleaseTemplateMigrationResult();
            var pipelines = new Dictionary<RaftItemId, Pipeline>();
            var merged = new List<RaftItemId>();
            var targeted = new HashSet<RaftItemId>();
            foreach (var scope in scopes)
            {
                foreach (var item in RaftItems.GetItems(scope, RaftItemType.ReleaseTemplate))
                {
                    result.TotalTemplates++;
                    var loaded = LoadFromRaftItem(item);
                    if (!loaded.Valid)
                    {
                        log.LogWarning($"Release template {item.RaftItemId} can't be read: {loaded.Error}");
                        continue;
                    }

                    var template = loaded.ReleaseTemplate;
                    var pipelineId = string.IsNullOrWhiteSpace(template.Pipeline) ? null : RaftItemId.TryParse(RaftItemType.Pipeline, scope, template.Pipeline);
                    if (pipelineId == null)
                    {
                        log.LogWarning($"Release template {item.RaftItemId} names no pipeline.");
                        continue;
                    }
                    if (!pipelines.TryGetValue(pipelineId, out var pipeline))
                    {
                        var pipelineInfo = Pipelines.Pipeline.LoadFromRaft(pipelineId);
                        if (!pipelineInfo.Valid)
                        {
                            log.LogWarning($"Release template {item.RaftItemId} uses pipeline {pipelineId}, which can't be loaded.");
                            continue;
                        }
                        pipelines[pipelineId] = pipeline = pipelineInfo.Pipeline;
                    }

                    var conflicts = template.TemplateVariables
                        .Where(v => pipeline.TemplateVariables.Any(p => string.Equals(p.Name, v.Name, StringComparison.OrdinalIgnoreCase) && JsonConvert.SerializeObject(p) != JsonConvert.SerializeObject(v)))
                        .Select(v => v.Name)
                        .ToList();
                    if (conflicts.Count > 0 && !force)
                    {
                        log.LogWarning($"Release template {item.RaftItemId} is not merged: pipeline {pipelineId} defines {string.Join(", ", conflicts)} otherwise.");
                        continue;
                    }

                    foreach (var variable in template.TemplateVariables.Where(v => !pipeline.TemplateVariables.Any(p => string.Equals(p.Name, v.Name, StringComparison.OrdinalIgnoreCase))))
                    {
                        if (variable.Usage == TemplateVariableUsage.None)
                            variable.Usage = TemplateVariableUsage.Release;
                        pipeline.TemplateVariables.Add(variable);
                        log.LogInformation($"Variable {variable.Name} of release template {item.RaftItemId} is added to pipeline {pipelineId}.");
                    }

                    result.MigratedTemplates++;
                    merged.Add(item.RaftItemId);
                    targeted.Add(pipelineId);
                }
            }

            result.TargetedPipelines = targeted.Count;
            if (dryRun)
            {
                log.LogInformation($"Dry run: {result.MigratedTemplates} of {result.TotalTemplates} release templates would be merged into {result.TargetedPipelines} pipelines.");
                return result;
            }

            foreach (var pipelineId in targeted)
                RaftItems.WriteItem(pipelineId, pipelines[pipelineId].ToJson());
            if (deleteTemplates)
            {
                foreach (var templateId in merged)
                    RaftItems.DeleteItem(templateId);
            }
            log.LogInformation($"{result.MigratedTemplates} of {result.TotalTemplates} release templates were merged into {result.TargetedPipelines} pipelines.");
            return result;
        }
    }

    /// <summary>Runs <see cref="ReleaseTemplate.Migrate"/> as a manual execution, logging to the execution's log.</summary>
    public sealed class ReleaseTempleMigrationExecution : GeneralExecution
    {
        [Persistent]
        public int[] ApplicationIds { get; set; }
        [Persistent]
        public bool IncludeGlobal { get; set; }
        [Persistent]
        public bool ForceMigrate { get; set; }
        [Persistent]
        public bool DryRun { get; set; }
        [Persistent]
        public bool DeleteTemplate { get; set; }

        public override Task ExecuteAsync(IGeneralExecutionContext context) =>
            Task.Run(() => ReleaseTemplate.Migrate(this.ApplicationIds, this.IncludeGlobal, this.DryRun, this.DeleteTemplate, this.ForceMigrate, context.Log), context.CancellationToken);
    }
}
