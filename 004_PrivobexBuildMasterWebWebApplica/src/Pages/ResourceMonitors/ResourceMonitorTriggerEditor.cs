/*
 * Builds the form for editing what a resource monitor trigger does, and keeps a factory that turns
 * the form's controls back into a ResourceMonitorTrigger. The constructors pick one of two
 * builders based on whether the application id is global. The application builder offers several
 * actions, each with its own conditionally shown fields and validation. The global builder offers
 * only a custom script run on a named server. Each builder adds its controls to Controls and
 * returns a closure over those same controls, which CreateInstance invokes to read their current
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.ResourceMonitors;
using Privobex.BuildMaster.Pipelines;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ResourceMonitors
{
    /// <summary>
    /// Page control for a trigger's settings; the chosen builder runs once, in the constructor.
    /// </summary>
    internal sealed class ResourceMonitorTriggerEditor : SimplePageControl
    {
        /// <summary>
        /// Set once in the constructor to the closure returned by the chosen builder, so it always
        /// matches the controls that were added.
        /// </summary>
        private readonly Func<ResourceMonitorTrigger> createInstance;

        /// <summary>
        /// Edits an existing monitor, so the application comes from the monitor info and no initial
        /// action is passed; the model's own trigger action fills the dropdown.
        /// </summary>
        public ResourceMonitorTriggerEditor(ResourceMonitorModel model)
            : this(model, (ApplicationId)model.MonitorInfo.Application_Id, null)
        {
        }
        /// <summary>
        /// Creates a new trigger with no model, so every field starts empty except the action,
        /// which is preselected from initialAction when one is given.
        /// </summary>
        public ResourceMonitorTriggerEditor(ApplicationId applicationId, TriggerAction? initialAction)
            : this(null, applicationId, initialAction)
        {
        }

        /// <summary>
        /// Model may be null here; both builders guard every model read with the null-conditional
        /// operator.
        /// </summary>
        private ResourceMonitorTriggerEditor(ResourceMonitorModel model, ApplicationId applicationId, TriggerAction? initialAction)
        {
            createInstance = applicationId.IsGlobal ? InstantiateAsGlobal(model) : InstantiateAsApplication(model, applicationId, initialAction);
        }

        private Func<ResourceMonitorTrigger> InstantiateAsApplication(ResourceMonitorModel model, ApplicationId applicationId, TriggerAction? initialAction)
        {
            // Autocomplete suggestions for all three pipeline fields, written relative to the
            // monitor's application when editing, otherwise relative to applicationId.
            IEnumerable<string> pipelineFilterValues = PipelineCache
                .GetPipelinesAccessibleToApplication(applicationId)
                .Select(p => p.ToAppRelativeId(model?.MonitorInfo.Application_Id ?? applicationId));

            // The leading empty option gives a blank choice when neither the model nor
            // initialAction sets an action; the value strings here must match the ones mapped back
            // to TriggerAction in the factory.
            var ddlAction = new Select(
                new Option(),
                new Option("Create build using a pipeline", "pipeline"),
                new Option("Create build in a release", "release"),
                new Option("Create build with a script", "adhoc"),
                new Option("Execute a custom script", "script"),
                new Option("Do nothing (Disabled)", "nothing")
            )
            {
                SelectedValue = (model?.Trigger.TriggerAction ?? initialAction) switch
                {
                    TriggerAction.DoBuildWithPipeline => "pipeline",
                    TriggerAction.DoBuildInRelease => "release",
                    TriggerAction.DoBuildWithScript => "adhoc",
                    TriggerAction.DoCustomScript => "script",
                    TriggerAction.DoNothing => "nothing",
                    _ => null
                }
            };

            // ServerValidateIfNullOrEmpty makes the validator run even on empty input, which is
            // how the field becomes required only when the action is "pipeline".
            var txtPipelineFilter = new AhTextInput
            {
                Placeholder = "e.g., \"*\", \"Release\" or \"Feature\"",
                Value = model?.Trigger.PipelineFilter,
                AutoCompleteValues = pipelineFilterValues,
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = val => (ddlAction.SelectedValue == "pipeline" && string.IsNullOrEmpty(val)) ? new ValidationResults(false, "Required") : true
            };

            // With no model the null switch input falls to the default arm, so new triggers start
            // on "branch".
            var ddlReleaseMatching = new Select(
                new Option("Associated with commit branch", "branch"),
                new Option("Uses matching Pipeline", "pipeline"),
                new Option("Has matching Release Number", "number")
            )
            {
                SelectedValue = model?.Trigger.ReleaseMatching switch
                {
                    ReleaseMatching.ByPipeline => "pipeline",
                    ReleaseMatching.ByNumber => "number",
                    _ => "branch"
                }
            };

            // Required only when the action is "release" and matching is by release number.
            var txtReleaseMatchNumber = new AhTextInput
            {
                Placeholder = "e.g., \"4.0.*\" or \"6.*\"",
                Value = model?.Trigger.ReleaseMatchNumber,
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = val => (ddlAction.SelectedValue == "release" && ddlReleaseMatching.SelectedValue == "number" && string.IsNullOrEmpty(val)) ? new ValidationResults(false, "Required") : true
            };
            // Required only when the action is "release" and matching is by pipeline.
            var txtReleaseMatchPipeline = new AhTextInput
            {
                Placeholder = "e.g., \"*\", \"Release\" or \"Feature\"",
                Value = model?.Trigger?.ReleaseMatchPipeline,
                AutoCompleteValues = pipelineFilterValues,
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = val => (ddlAction.SelectedValue == "release" && ddlReleaseMatching.SelectedValue == "pipeline" && string.IsNullOrEmpty(val)) ? new ValidationResults(false, "Required") : true
            };

            // Checked when the existing trigger has a new-release pattern; the factory saves that
            // pattern only while this box is checked, so unchecking it drops the pattern.
            var chkCreateRelease = new AhCheckboxInput("Create release when matching release not found")
            {
                Checked = model?.Trigger.NewReleaseNumberPattern != null
            };

            // Requires exactly one trailing star when creating releases: "4.0.*" becomes "4.0."
            // plus "*", equal to itself, so it passes, while "4.*.1" becomes "4..1*" and "4.0"
            // becomes "4.0*", both failing with "Must end with *".
            var txtNewReleasePattern = new AhTextInput
            {
                Placeholder = "e.g., \"4.0.*\" or \"6.*\"",
                Value = model?.Trigger.NewReleaseNumberPattern,
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = val =>
                    ddlAction.SelectedValue == "release" && chkCreateRelease.Checked && string.IsNullOrEmpty(val) ? new ValidationResults(false, "Required")
                    : ddlAction.SelectedValue != "release" || !chkCreateRelease.Checked || (val.Replace("*", "") + "*") == val ? new ValidationResults(true)
                    : new ValidationResults(false, "Must end with *")
            };
            // Required when creating releases, and any value containing a star, such as
            // "Release*", is rejected because a concrete pipeline name is needed.
            var txtNewReleasePipeline = new AhTextInput
            {
                Placeholder = "e.g., \"Release\" or \"Feature\"",
                Value = model?.Trigger.NewReleasePipeline,
                AutoCompleteValues = pipelineFilterValues,
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = val =>
                    ddlAction.SelectedValue == "release" && chkCreateRelease.Checked && string.IsNullOrEmpty(val) ? new ValidationResults(false, "Required")
                    : !val.Contains('*') ? new ValidationResults(true)
                    : new ValidationResults(false, "Wildcards not permitted (must use pipeline name)")
            };

            // One option per Docker repository connection for the application, labeled by
            // repository or, when that is null, by connection name, with the connection name as
            // value; there is no blank option.
            var ddlDockerRepositories = new Select(
                DockerRepositoryConnection.GetConnections(applicationId).Select(r => new Option(r.Repository ?? r.ConnectionName, r.ConnectionName))
            );

            // Required when the action is "script" or "adhoc"; ignored for every other action.
            var txtScriptName = new AhTextInput
            {
                Placeholder = "e.g., \"Build\" or \"MyCustomScript.ps1\"",
                Value = model?.Trigger.ScriptName,
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = val =>
                {
                    if ((ddlAction.SelectedValue == "script" || ddlAction.SelectedValue == "adhoc") && string.IsNullOrEmpty(val))
                        return new ValidationResults(false, "Required");
                    return true;
                }
            };

            // Case-insensitive set, so "LOCALHOST" passes validation against a server stored as
            // "localhost".
            var serverNames = DB.Servers_GetServers(null).Select(s => s.Server_Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Skipped unless the action runs a script; then an empty value gives "Required" and a
            // name not in serverNames gives "Invalid server name".
            var txtServerName = new AhTextInput
            {
                Placeholder = "e.g., \"localhost\"",
                AutoCompleteValues = serverNames,
                Value = model?.Trigger.ServerName,
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = val =>
                    ddlAction.SelectedValue != "script" && ddlAction.SelectedValue != "adhoc" ? true
                    : !string.IsNullOrEmpty(val) ? serverNames.Contains(val) ? new ValidationResults(true) :new ValidationResults(false, "Invalid server name")
                    : new ValidationResults(false, "Required")
            };

            // Hideable wrappers show each group only for the matching dropdown value; since
            // visibility is toggled rather than controls removed, each validator above checks the
            // action itself. The Docker field is hidden for "script" and "nothing" and not shown
            // at all when the application has no repositories.
            this.Controls.Add(
                new SlimFormField("Action:", ddlAction),
                new Hideable(new SlimFormField("Pipeline filter:", txtPipelineFilter)).Add(Hideable.ShowIf(ddlAction, "pipeline")),
                new Hideable(new Div
                (
                    new SlimFormField("Release matching:", ddlReleaseMatching),
                    new Hideable(new SlimFormField("Release number filter:", txtReleaseMatchNumber)).Add(Hideable.ShowIf(ddlReleaseMatching, "number")),
                    new Hideable(new SlimFormField("Pipeline filter:", txtReleaseMatchPipeline)).Add(Hideable.ShowIf(ddlReleaseMatching, "pipeline")),
                    new SlimFormField("Release options:", chkCreateRelease),
                    new Hideable(new Div
                    (
                        new SlimFormField("New Release Number:", txtNewReleasePattern),
                        new SlimFormField("New Release Pipeline:", txtNewReleasePipeline)
                    )).Add(Hideable.ShowIfChecked(chkCreateRelease))
                )).Add(Hideable.ShowIf(ddlAction, "release")),
                new Hideable(new Div
                (
                    new SlimFormField("Script to run:", txtScriptName),
                    new SlimFormField("Server to use:", txtServerName)
                )).Add(Hideable.ShowIf(ddlAction, "adhoc")).Add(Hideable.ShowIf(ddlAction, "script")),
                new Hideable(new SlimFormField("Use docker repository:", ddlDockerRepositories)
                {
                    Visible = ddlDockerRepositories.Items.Count > 0
                }).Add(Hideable.HideIf(ddlAction, "script")).Add(Hideable.HideIf(ddlAction, "nothing"))
            );

            // Reads the controls when invoked, not when built, so it reflects whatever values the
            // controls hold at that time.
            return () =>
            {
                // Both the blank option and "nothing" map to DoNothing.
                var trigger = new ResourceMonitorTrigger
                {
                    TriggerAction = ddlAction.SelectedValue switch
                    {
                        "pipeline" => TriggerAction.DoBuildWithPipeline,
                        "release" => TriggerAction.DoBuildInRelease,
                        "adhoc" => TriggerAction.DoBuildWithScript,
                        "script" => TriggerAction.DoCustomScript,
                        _ => TriggerAction.DoNothing
                    }
                };

                // Only the fields of the chosen action are copied, so values left in fields of
                // other actions are never saved.
                if (trigger.TriggerAction == TriggerAction.DoBuildInRelease)
                {
                    if (chkCreateRelease.Checked)
                    {
                        trigger.NewReleaseNumberPattern = txtNewReleasePattern.Value;
                        trigger.NewReleasePipeline = txtNewReleasePipeline.Value;
                    }

                    // Reverse of the mapping used to preselect the release-matching dropdown; an
                    // unrecognised value falls back to commit branch.
                    trigger.ReleaseMatching = ddlReleaseMatching.SelectedValue switch
                    {
                        "number" => ReleaseMatching.ByNumber,
                        "pipeline" => ReleaseMatching.ByPipeline,
                        _ => ReleaseMatching.ByCommitBranch
                    };

                    // Commit-branch matching stores neither filter.
                    if (trigger.ReleaseMatching == ReleaseMatching.ByNumber)
                        trigger.ReleaseMatchNumber = txtReleaseMatchNumber.Value;
                    else if (trigger.ReleaseMatching == ReleaseMatching.ByPipeline)
                        trigger.ReleaseMatchPipeline = txtReleaseMatchPipeline.Value;
                }
                else if (trigger.TriggerAction == TriggerAction.DoBuildWithPipeline)
                {
                    // Pipeline builds store only the filter; the release and script fields stay
                    // unset.
                    trigger.PipelineFilter = txtPipelineFilter.Value;
                }
                else if (trigger.TriggerAction is TriggerAction.DoBuildWithScript or TriggerAction.DoCustomScript)
                {
                    // Script-based builds and custom scripts share the script and server fields.
                    trigger.ScriptName = txtScriptName.Value;
                    trigger.ServerName = txtServerName.Value;
                }

                // Saved for pipeline, release and script-based builds, matching the actions for
                // which the Docker field is not hidden.
                if (trigger.TriggerAction is not (TriggerAction.DoCustomScript or TriggerAction.DoNothing))
                    trigger.DockerRepository = ddlDockerRepositories.SelectedValue;

                return trigger;
            };
        }

        /// <summary>
        /// Global monitors can only run a custom script, so the action is shown as fixed text
        /// rather than a dropdown.
        /// </summary>
        private Func<ResourceMonitorTrigger> InstantiateAsGlobal(ResourceMonitorModel model)
        {
            // Plain Required is enough here because there is no action choice that could make the
            // field optional.
            var txtScriptName = new AhTextInput
            {
                Placeholder = "e.g., \"Build\" or \"MyCustomScript.ps1\"",
                Value = model?.Trigger.ScriptName,
                Required = true
            };

            var serverNames = DB.Servers_GetServers(null).Select(s => s.Server_Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Must be non-empty and match a known server name, compared without regard to case.
            var txtServerName = new AhTextInput
            {
                Placeholder = "e.g., \"localhost\"",
                AutoCompleteValues = serverNames,
                Value = model?.Trigger.ServerName,
                Required = true,
                ServerValidate = val => serverNames.Contains(val) ? new ValidationResults(true) : new ValidationResults(false, "Invalid server name")
            };

            this.Controls.Add(
                new SlimFormField("Action:", "Execute a custom script"),
                new SlimFormField("Script to run:", txtScriptName),
                new SlimFormField("Server to use:", txtServerName)
            );

            // Every trigger from this builder is a custom script with no Docker repository.
            return () => new ResourceMonitorTrigger
            {
                TriggerAction = TriggerAction.DoCustomScript,
                ScriptName = txtScriptName.Value,
                ServerName = txtServerName.Value,
            };
        }

        /// <summary>
        /// Each call builds a new trigger from the controls' current values.
        /// </summary>
        public ResourceMonitorTrigger CreateInstance() => this.createInstance();
    }
}
