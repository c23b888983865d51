/*
 * Shows a modal form that creates or edits one deployment target in a named stage of the pipeline
 * being edited. The form is built from several sources: the stage, the existing target picked by
 * `Index` (if any), the application's script raft items, and the database lists of environments,
 * servers and server roles. jQuery code shows or hides options in the browser as the choices
 * change. On Save, the field values become a new `PipelineStageTarget`. That target either
 * replaces the one at `Index` or is appended to the stage, may be moved to another position, and
 * the working pipeline is then saved and the modal closed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;

/// <summary>
/// Opens as a modal and is reachable only by users allowed the Pipelines_ManagePipeline task.
/// </summary>
[ModalPage(MinimumWidth = 650, MinimumHeight = 450)]
[CanonicalUrl("/pipelines/add-target")]
[SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ManagePipeline)]
internal sealed class EditTargetPage : PipelineEditorPage
{
    /// <summary>
    /// Leaving out targetIndex gives a URL that creates a target; passing an index gives one that
    /// edits the target at that position. The argument names must match the StageName and Index
    /// query-string properties below.
    /// </summary>
    public static string BuildUrl(RaftItemId pipelineId, string stageName, int? targetIndex = null)
    {
        return HttpArgumentProvider.BuildUrl<EditTargetPage>(
            Arg("PipelineId", pipelineId),
            Arg("StageName", stageName),
            Arg("Index", targetIndex)
        );
    }

    [QueryStringArgument]
    [NotNull]
    public string? StageName { get; set; }

    /// <summary>
    /// Null means a new target is being created; otherwise it is a position in the stage's Targets
    /// list.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? Index { get; set; }

    protected override void CreateChildControls()
    {
        // If there is no working pipeline, the null-conditional leaves stage null, so the check
        // below also covers that case.
        var stage = this.WorkingPipeline?.Stages.TryGetStage(this.StageName);

        if (this.WorkingPipeline == null || stage == null)
        {
            // When the pipeline or stage can't be found, the modal closes without building a form.
            this.CloseModalWindow(true);
            return;
        }

        // target stays null in create mode, and the later `target?.` lookups then fall back to
        // empty or unset values.
        var target = this.Index == null ? null : stage.Targets[this.Index.Value];
        this.Title = (target == null ? "Create" : "Edit") + " Pipeline Step (Deployment Target)";

        // `using var` disposes the source when CreateChildControls ends, after it has only been
        // read to fill the script list.
        using var scriptSource = new RaftItemSource(false);

        // The first option has an empty value so that the required-field validator rejects the
        // unchosen state. The remaining options are the application's OtterScript and Script items
        // as app-relative ids, and AllowOptionCreation lets a user type an id that is not in the
        // list.
        var ddlScript = new Select2(new[] { new Option("Select a script...", string.Empty) }
            .Concat(scriptSource.GetAllItemsForContext(this.PipelineId.ApplicationId, RaftItemType.OtterScript, RaftItemType.Script)
                .Select(i => new Option(i.RaftItemId.ToAppRelativeId(this.PipelineId.ApplicationId)))))
        {
            AllowOptionCreation = true,
            SelectedValue = target?.ScriptId
        };

        // Starts checked when the existing target already names an environment.
        var chEnvironmentPermissions = new AhCheckboxInput("Require environment-specific permissions to deploy")
        {
            ID = "require-environment",
            Checked = !string.IsNullOrWhiteSpace(target?.EnvironmentName)
        };

        // Two options share the AllActiveServersWithRole value and differ only in CSS class. The
        // script further down shows the "environment-option" one when the permissions box is
        // checked and the "non-environment-option" one otherwise. The blank NotSet option is
        // rejected by the validator.
        var ddlServerTargets = new Select(
            new Option("", DefaultTargetServerContext.NotSet.ToString()),
            new Option("Specific servers by name", DefaultTargetServerContext.SpecificServersByName.ToString()),
            new Option("All servers in environment", DefaultTargetServerContext.AllActiveServersInEnvironment.ToString()) { Class = "environment-option" },
            new Option("Specify roles and environment", DefaultTargetServerContext.AllActiveServersWithRole.ToString()) { Class = "environment-option" },
            new Option("Specify roles", DefaultTargetServerContext.AllActiveServersWithRole.ToString()) { Class = "non-environment-option" },
            new Option("Use a single server from a server pool", DefaultTargetServerContext.ServerPool.ToString()),
            new Option("Custom server targeting (use \"for server\" in OtterScript)", DefaultTargetServerContext.DoNotModify.ToString())
        )
        {
            ID = "ddlServerTargets",
            SelectedValue = target?.DefaultServerContext.ToString()
        };

        var txtEnvironment = new AhTextInput
        {
            Value = target?.EnvironmentName,
            Placeholder = "None",
            AutoCompleteValues = DB.Environments_GetEnvironments().Select(e => e.Environment_Name)
        };

        // Autocomplete suggestions are the stage's groupings, plus 1 and 2, plus one above the
        // highest while that stays under 100. For example, existing groups {3, 5} give 1, 2, 3, 5,
        // 6, while a highest value of 99 adds nothing.
        var parallelGroups = stage.Targets
            .Where(t => t.ParallelGrouping.HasValue)
            .Select(t => t.ParallelGrouping!.Value)
            .ToHashSet();
        parallelGroups.Add(1);
        parallelGroups.Add(2);
        if (parallelGroups.Max() < 99)
            parallelGroups.Add(parallelGroups.Max() + 1);

        // `ToString()` on an unset int? gives an empty string, so the box starts empty.
        var txtParallelGrouping = new AhTextInput
        {
            Value = target?.ParallelGrouping.ToString(),
            Placeholder = "not set",
            ServerValidate = val =>
            {
                // An empty value is accepted and leaves the grouping unset; the field is only
                // shown for parallel stages.
                if (!string.IsNullOrWhiteSpace(val) && (!int.TryParse(val, out var i) || i <= 0 || i >= 100))
                    return new ValidationResults(false, "Must be between 1 and 99");

                return default;
            },
            AutoCompleteValues = parallelGroups.Order().Select(i => i.ToString())
        };

        // Lists existing targets as "index - environment (script)", with the edited target's own
        // position preselected.
        var ddlSequence = new Select(stage.Targets.Select((t, i) => new Option(
            $"{i} - {t.EnvironmentName} ({t.ScriptId})",
            i.ToString(),
            i == this.Index
        )));

        // In create mode an extra "Final target" option with an empty value is preselected,
        // matching the append done on Save.
        if (target == null)
            ddlSequence.Items.Add(new Option("Final target", "", true));

        // Suggests every server name from the database and starts with the target's current names.
        // Typed names not in the list are allowed.
        var txtServers = new TagTextBox(
            DB.Servers_GetServers(false).Select(s => s.Server_Name),
            target?.ServerNames ?? new List<string>()
        )
        {
            AllowTagCreation = true
        };

        var txtServerRoles = new TagTextBox(
            DB.ServerRoles_GetServerRoles().Select(r => r.ServerRole_Name),
            target?.ServerRoleNames ?? new List<string>()
        )
        {
            AllowTagCreation = true
        };

        // Option values are the enum names, so Save can compare the selection against the string
        // "Parallel".
        var ddlTargetServerExecutionMode = new Select(
            new Option("Sequential - execute across servers one at at time", TargetExecutionMode.Sequential.ToString(), target?.TargetServerExecutionMode == TargetExecutionMode.Sequential),
            new Option("Parallel - execute across all servers at the same time", TargetExecutionMode.Parallel.ToString(), target?.TargetServerExecutionMode == TargetExecutionMode.Parallel)
        );

        // Several fields set Category to "Parallel Options", and their Visible flags depend on the
        // stage's execution mode.
        MainContent.Add(
            new SlimFormField("Script:", ddlScript, new SimpleServerValidator(() => !string.IsNullOrWhiteSpace(ddlScript!.SelectedValue) ? new(true) : new(false, "Required"))),
            new SlimFormField("Permissions", chEnvironmentPermissions),
            new Hideable(new SlimFormField("Environment:", txtEnvironment)) { Hideable.ShowIfChecked(chEnvironmentPermissions) },
            new SlimFormField
            (
                "Servers:",
                new Div(ddlServerTargets, new SimpleServerValidator(() => ddlServerTargets.SelectedValue == nameof(DefaultTargetServerContext.NotSet) ? new ValidationResults(false, "Required") : (ValidationResults)true)),
                new Div(txtServers)
                {
                    ID = "servers-container"
                }
            ),
            new Div(new SlimFormField("Server roles:", txtServerRoles))
            {
                ID = "roles-container"
            },
            new SlimFormInfoBox(InfoBoxType.Information, [
                $"This Stage ({stage.Name}) is configured to use ",
                new B("Sequential Execution"), ", which was a setting available in BuildMaster 2023 and earlier. In BuildMaster 2024+, the ",
                new B("Parallel Grouping"), " option on each target is preferred. You can use parallel grouping on this target if you ",
                new A(EditPipelineStageExecutionModePage.BuildUrl(this.PipelineId, this.StageName), "change the stage execution mode"), "."
            ])
            {
                // Shown only for sequential stages; it links to the page that switches the stage
                // to parallel mode, where grouping is available.
                Category = "Parallel Options",
                Visible = stage.TargetExecutionMode == TargetExecutionMode.Sequential
            },
            new SlimFormField("Stage sequence:", ddlSequence)
            {
                HelpText = "Changing this value will affect the order in which the targets are deployed.",
                Visible = stage.Targets.Count > 0 && stage.TargetExecutionMode == TargetExecutionMode.Sequential,
                Category = "Parallel Options"
            },
            new SlimFormField("Parallel grouping:", txtParallelGrouping)
            {
                HelpText = "When set (valid values are 1 to 99), this target will await for targets with a lower grouping value to complete.",
                Visible = stage.TargetExecutionMode == TargetExecutionMode.Parallel,
                Category = "Parallel Options"
            },
            new Hideable(new SlimFormField("Server execution:", ddlTargetServerExecutionMode) { Category = "Parallel Options", HelpText = "This determines how execution will occur over servers in the targeted environment/role " }) {
                // Shows the real server-execution field only for the three contexts that target
                // several servers. Its twin below shows a note for every other choice.
                Hideable.ShowIf(ddlServerTargets, nameof(DefaultTargetServerContext.AllActiveServersInEnvironment)), 
                Hideable.ShowIf(ddlServerTargets, nameof(DefaultTargetServerContext.AllActiveServersWithRole)),
                Hideable.ShowIf(ddlServerTargets, nameof(DefaultTargetServerContext.SpecificServersByName))
            },
            new Hideable(new SlimFormField("Server execution:", new I("Not available for current Servers selection")) { Category = "Parallel Options", HelpText = "This determines how execution will occur over servers in the targeted environment/role " }) {
                // The exact inverse of the conditions above, so only one of the two "Server
                // execution:" fields is visible at a time.
                Hideable.HideIf(ddlServerTargets, nameof(DefaultTargetServerContext.AllActiveServersInEnvironment)),
                Hideable.HideIf(ddlServerTargets, nameof(DefaultTargetServerContext.AllActiveServersWithRole)),
                Hideable.HideIf(ddlServerTargets, nameof(DefaultTargetServerContext.SpecificServersByName)) 
            },
            new RenderJQueryDocReadyDelegator(w =>
            {
                // The trailing `.change()` runs the handler once on page load, so the option
                // classes match the checkbox's initial state.
                w.Write("$('#" + chEnvironmentPermissions.ID + @"').change(function(){
   if($(this).is(':checked'))
   {
      $('.environment-option').show();
      $('.non-environment-option').hide();
   }
   else
   {
      $('.environment-option').hide();
      $('.non-environment-option').show();
   }
}).change();");

                    // The interpolated enum values turn into their names, which match the select's
                    // option values. The servers box appears only for SpecificServersByName, and
                    // the roles box for role-based or server-pool targeting.
                    w.Write($@"$('#{ddlServerTargets.ID}').change(function() {{
    var c = $('#servers-container');
    var r = $('#roles-container');
    if($(this).val() == '{DefaultTargetServerContext.SpecificServersByName}')
        c.show();
    else
        c.hide();

    if($(this).val() == '{DefaultTargetServerContext.AllActiveServersWithRole}' || $(this).val() == '{DefaultTargetServerContext.ServerPool}')
        r.show();
    else
        r.hide();
}}).change();");
            }),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(EditPipelineEventListenerPage.BuildUrl(this.PipelineId, stage: this.StageName), "Create Pre/Post-Step...")
                    {
                        Color = ButtonColor.Gray,
                        Solid = false,
                        Visible = target == null
                    }
                ),
                new PostBackButtonLink("Save",
                    () =>
                    {
                        // Any failing validator (script, servers, parallel grouping) stops the
                        // save and leaves the modal open.
                        if (!this.IsValid)
                            return;

                        // NotSet can't reach this point because its validator failed, so the parse
                        // yields a real targeting mode.
                        var contextType = (DefaultTargetServerContext)Enum.Parse(typeof(DefaultTargetServerContext), ddlServerTargets.SelectedValue);

                        // Values that don't apply to the chosen mode are dropped: server names are
                        // kept only for SpecificServersByName, role names only for role or pool
                        // targeting, and the environment only when the box is checked. Execution
                        // mode is Parallel or null, never Sequential. Parallel grouping is parsed
                        // again against the validator's 1–99 range and becomes null otherwise.
                        var newTarget = new PipelineStageTarget
                        {
                            ScriptId = ddlScript.SelectedValue,
                            EnvironmentName = chEnvironmentPermissions.Checked ? txtEnvironment.Value : null,
                            ServerNames = contextType == DefaultTargetServerContext.SpecificServersByName ? [.. txtServers.SelectedTags] : [],
                            ServerRoleNames = (contextType == DefaultTargetServerContext.AllActiveServersWithRole || contextType == DefaultTargetServerContext.ServerPool) ? [.. txtServerRoles.SelectedTags] : [],
                            DefaultServerContext = contextType,
                            TargetServerExecutionMode = ddlTargetServerExecutionMode.SelectedValue == "Parallel" ? TargetExecutionMode.Parallel : null,
                            ParallelGrouping = int.TryParse(txtParallelGrouping.Value, out var parallelGrouping) && parallelGrouping > 0 && parallelGrouping < 100 ? parallelGrouping : null
                        };
                        
                        // Replacing in place keeps the target's position; a new target goes to the
                        // end.
                        if (this.Index.HasValue)
                            stage.Targets[this.Index.Value] = newTarget;
                        else
                            stage.Targets.Add(newTarget);

                        // Runs after the insert, so newTarget is already in stage.Targets when it
                        // is moved to the chosen position.
                        if (AH.ParseInt(ddlSequence.SelectedValue) is int sequenceIndex)
                            this.WorkingPipeline.ResequenceTarget(stage, newTarget, sequenceIndex);
                        
                        // Saving happens only once the stage has been changed and reordered.
                        this.SaveWorkingPipelineAndClose();
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}
