/*
 * Renders the visual editor for one pipeline and handles the Ajax edits made from it.
 * CreateChildControls picks the pipeline to show, which is the working copy for users who can
 * manage it. It then fills a set of container divs: the unsaved-changes warning, the details, the
 * pipeline-level variables and event listeners, and one box per stage with its requirements,
 * variables, deployment steps and promotion footer. Each delete button calls a static Ajax handler
 * that goes through EditWorkingPipeline, which loads, changes and saves the working copy.
 * Afterwards a PartialRenderDirective re-renders the touched div together with the warning div, so
 * the save and commit prompts follow the working copy's state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Pipelines.Events;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines.Gates;
using Privobex.Extensibility.PromotionRequirements;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;

[CanonicalUrl("/pipelines/pipeline")]
[SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ManagePipeline)]
internal sealed class PipelineOverviewPage : PipelineEditorPage
{
    /// <summary>
    /// Holds the unsaved-changes or validation box. Every PartialRenderDirective built by Update
    /// and its siblings includes it, so any edit also refreshes it. Its data-unsaved attribute is
    /// read by the beforeunload script.
    /// </summary>
    private readonly Div divUnsavedWarning = new Div();
    /// <summary>
    /// Partial-render targets. Each is filled once in CreateChildControls, and modal links and
    /// delete buttons name it so that only that region is rebuilt after an edit.
    /// </summary>
    private readonly Div divPipelineDetails = new Div();
    private readonly Div divPipelineVariables = new Div();
    private readonly Div divPipelineEvents = new Div();
    private readonly Div divAllPipelineStages = new Div();

    /// <summary>
    /// An explicit context application wins. Without one, the URL is scoped to the application that
    /// owns the pipeline id.
    /// </summary>
    public static string BuildUrl(RaftItemId pipelineId, ApplicationId? context)
        => BuildMasterSimplePage.BuildUrlBase<PipelineOverviewPage>(context ?? pipelineId.ApplicationId, Arg("PipelineId", pipelineId));

    protected override void IncludePageClientResources()
    {
        // The base resources come first, and then one library client resource is added on top of
        // them.
        base.IncludePageClientResources();
        this.IncludeClientResource(PrivobexLibWebCR.inedojq_actionhyperlink);
    }

    protected override void CreateChildControls()
    {
        // A missing pipeline is sent back to the list only when the user also cannot manage it.
        // Managers continue and may get a working copy for a new pipeline.
        var info = RaftPipelineInfo;
        if (!info.Exists && !CanManage)
        {
            Context.Response.Redirect(ListPipelinesPage.BuildUrl(this.ApplicationId));
            return;
        }

        info = RaftPipelineInfo;
        var pipeline = info.Pipeline;

        // Managers see and edit the working copy rather than the saved pipeline. When neither is
        // available, the page falls back to the JSON editor instead of rendering an empty visual
        // editor.
        if (CanManage)
        {
            pipeline = this.WorkingPipeline;
            if (pipeline is null)
            {
                Context.Response.Redirect(PipelineJsonPage.BuildUrl(this.PipelineId, this.ApplicationId));
                return;
            }
        }
        else
        {
            if (pipeline is null)
            {
                Context.Response.Redirect(PipelineJsonPage.BuildUrl(this.PipelineId, this.ApplicationId));
                return;
            }
        }

        // Because + binds tighter than ??, the title is the app-relative id when there is one.
        // Only when that id is null does it become the pipeline name followed by " Pipeline".
        this.Title = RaftPipelineInfo.ToAppRelativeId() ?? pipeline.Name + " Pipeline";

        // The order matters only for layout. Every Create* call reads WorkingPipeline
        // independently, and the warning is computed from the same state as the rest of the page.
        CreateUnsavedWarning();
        CreatePipelineDetails();
        // A null stage selects the pipeline-level variables, which are those with no stage names.
        // The stage boxes later call the same method with their own stage.
        this.PopulateVariableAndPromptsDiv(divPipelineVariables, null);
        this.CreatePipelineEvents();
        this.CreateAllPipelineStages();

        info = RaftPipelineInfo;
        // The leave-page guard is only registered for pipelines that already exist. Even then it
        // prompts only when CreateUnsavedWarning has set data-unsaved on the warning div.
        if (info.Exists)
        {
            this.HeadContent.Add(new RenderClientScriptDelegator(w => w.WriteLine(
                "window.onbeforeunload = function(e) {" +
                    "if (document.getElementsByName('__AhTrigger').length) return;" +  // onbeforeunload doesn't respect hyperlinks, so we have to look for the __AhTrigger
                    "var el = document.getElementById('" + divUnsavedWarning.ID + "'); if (!el || !el.getAttribute('data-unsaved')) return;" +
                    "e.preventDefault();" +
                    "e.returnValue = '';" +
                "};"
            )));
        }

        // Calls the page's client-side Init from head content, so it runs as part of the page head
        // once the scripts added in AddSideBySideResources are loaded.
        this.HeadContent.Add(new JavascriptBlock($"PipelineOverviewPage.Init();"));

        // Two conditional warnings sit below the tabs. The "not created yet" box is visible only
        // when the raft item does not exist, and its Cancel Create button deletes the working file
        // and refreshes. The issue-tracker box shows only for a non-global pipeline whose
        // application has issue trackers but whose pipeline does not include them.
        var contentContainer = new ContentContainer(
            new OnboardingUtil(this, this.ApplicationId).CreateOnboardingControls(),
            new SolidTabs(
                new Tab("Visual Editor", BuildUrl(this.PipelineId, this.ApplicationId), selected: true),
                new Tab("JSON Editor", PipelineJsonPage.BuildUrl(this.PipelineId, this.ApplicationId), selected: false)
            ),
            divUnsavedWarning,
            new InfoBox(InfoBoxType.Warning, new H2("This pipeline hasn't been created yet."), new ActionButtonContainer(new ActionButtonLink() { InnerText = "Cancel Create", Solid = true, Color = ButtonColor.Red, ConfirmationMessage = "Are you sure you want to cancel editing? Your working changes will be removed.", ActionHandler = ActionHandlerDirective.Create(DeleteWorkingFile, this.PipelineId.ToString()), RefreshOnClose = true }, new ButtonLink(SavePipelinePage.BuildUrl(this.PipelineId, this.ApplicationId), "Create Pipeline"))) { Visible = (info.Exists == false) },
            new InfoBox(InfoBoxType.Warning, "The current pipeline is not configured to prevent deployments if there are open issues, update issue statues after deployment, etc.  To configure this pipeline to integrate with issues, please see our ", PrivobexDocsLink.IssueServices(null, "Issue Tracker Services Documentation"), ".")
            {
                Visible = (info = this.RaftPipelineInfo).PipelineId.ApplicationId.IsNotGlobal
                    && new Privobex.BuildMaster.DataModels.ApplicationModel(this.ApplicationId).IssueTrackers.Any()
                    && !pipeline.IsIssueTrackerInclused()
            }
        );
        // The stage heading's "add stage" link re-renders every stage after its modal closes,
        // because adding a stage changes the list and the timeline.
        contentContainer.Controls.Add(
            new TwoColumnContainer(new Div(this.divPipelineDetails), new Div(this.divPipelineVariables, this.divPipelineEvents)),
            new TitledContainer(new TitledContainerHeading("Pipeline Stages", new A(EditStagePage.BuildUrl(this.PipelineId, null), "add stage") { Visible = this.CanManage }.ToModalLink(this.UpdateAllStages())), this.divAllPipelineStages) { Class = "pipeline-stage-wrapper" }
        );

        // The banner uses the Title set above, so Title must be assigned before this point.
        this.MainContent.Add(
            CreatePageBanner(this.ApplicationId, this.Title),
            new AhHiddenInput("thousand"),
            contentContainer
        );
    }

    /// <summary>
    /// Rebuilds the prompt array without any prompt with this name. Duplicate names are all removed
    /// in one call, and an unknown name leaves the array unchanged apart from being copied.
    /// </summary>
    [AjaxMethod]
    public static void DeleteReleaseDatePrompt(string id, string name)
    {
        EditWorkingPipeline(id, s => s.ReleaseDatePrompts = [.. s.ReleaseDatePrompts.Where(p => p.Name != name)]);
    }

    private void CreatePipelineEvents()
    {
        // The index is the listener's position in the full EventListeners list, not its row
        // number. The edit page and DeleteEventListener can therefore address the right item even
        // though stage-scoped listeners are skipped. For example, a listener at position 3 with no
        // stages is shown as the first row but still edits and deletes index 3.
        AhTableRow buildEventRow(PipelineEventListener listener, int index)
        {
            // An empty or null stage list reads as "all stages". For example, names Test and Prod
            // with BeforeStageDeploy give "Before deployment to Test, Prod".
            var stages = listener.PipelineStageNames?.Count > 0 ? string.Join(", ", listener.PipelineStageNames) : "all stages";

            // Any event value not listed here shows "None" instead of failing.
            object trigger = listener.Event switch
            {
                PipelineEvent.PipelineRejected => "When build is Rejected from Pipeline",
                PipelineEvent.PipelineComplete => "When build Completes Pipeline",
                PipelineEvent.BeforeStageDeploy => "Before deployment to " + stages,
                PipelineEvent.StageDeploySuccess => "After Successful deploy to " + stages,
                PipelineEvent.StageDeployFailure => "After Failed deploy to " + stages,
                _ => "None"
            };

            var desc = listener.GetDescription();
            return new AhTableRow(
                new A(new LiteralHtml(desc.ShortDescription.ToHtml())) { Href = EditPipelineEventListenerPage.BuildUrl(this.PipelineId, index), Title = desc.LongDescription?.ToString() }.ToModalLink((PartialRenderDirective)this.divPipelineEvents),
                trigger,
                new ActionButtonContainer(new SmallDeleteActionButton(ActionHandlerDirective.Create(DeleteEventListener, this.PipelineId.ToString(), index), "Are you sure you want to delete this event listener?") { Visible = this.CanManage, UpdateOnClose = this.UpdateStage(this.divPipelineEvents) })
            );
        }

        // The table starts hidden and turns visible on its first row. The "No pipeline completion
        // event listeners." message is tied to the opposite state.
        var table = new AhTable() { Visible = false };

        for (int i = 0; i < this.WorkingPipeline.EventListeners.Count; i++)
        {
            var listener = this.WorkingPipeline.EventListeners[i];
            // Only listeners with no stage names are listed here. Stage-scoped listeners are shown
            // inside each stage's deployment steps table.
            if (listener.PipelineStageNames.Count <= 0)
            {
                table.Visible = true;
                table.AddRow(buildEventRow(listener, i));
            }
        }

        this.divPipelineEvents.Controls.Add(
            new TitledContainer(
                new TitledContainerHeading("Event Listeners", new A(EditPipelineEventListenerPage.BuildUrl(this.PipelineId, null), "add listener").ToModalLink(this.Update(this.divPipelineEvents))),
                table,
                new Div("No pipeline completion event listeners.") { Visible = !table.Visible }
            )
        );
    }

    private void CreateUnsavedWarning()
    {
        // Validation and change detection are combined. An existing pipeline counts as changed
        // only when the working copy differs, and a new pipeline never counts as changed here.
        var checkResult = this.WorkingPipeline.ValidatePipeline(this.PipelineId);
        var pipelineChanged = this.RaftPipelineInfo.Exists && this.WorkingPipelineChanged;

        // A valid pipeline with nothing to save leaves the warning div empty and without
        // data-unsaved. The leave-page prompt then never fires.
        if (checkResult.ValidNoWarnings && !pipelineChanged)
            return;

        // Review Changes appears only for a changed, existing pipeline. It is relabelled Force
        // Save in orange when validation reports errors or warnings.
        var saveLink = new ButtonLink(SavePipelinePage.BuildUrl(this.PipelineId, this.ApplicationId), "Review Changes...") { Solid = true, Color = ButtonColor.Blue, Visible = pipelineChanged };
        // Clears the leave-page handler so that following this link to the save page does not
        // trigger the unsaved-changes prompt.
        saveLink.Attributes.Add("onclick", "window.onbeforeunload = null;");
        if (!checkResult.ValidNoWarnings)
        {
            saveLink.InnerText = "Force Save...";
            saveLink.Color = ButtonColor.Orange;
        }

        var info = this.RaftPipelineInfo;
        // Marks the div for the beforeunload script whenever the item is new or the working copy
        // differs from it.
        if (!info.Exists || this.WorkingPipelineChanged)
            this.divUnsavedWarning.Attributes["data-unsaved"] = "true";

        // The heading switches between unsaved changes and errors. The ERROR and WARN list is
        // shown only when validation is not clean, and Commit Changes is offered only when it is
        // clean.
        this.divUnsavedWarning.Controls.Add(
            new InfoBox(
                InfoBoxType.Warning,
                new H2(checkResult.ValidNoWarnings ? "There are unsaved changes to this Pipeline." : "There are errors with this Pipeline."),
                new Ul(checkResult.Errors.Select(e => new Li("[ERROR] ", e)), checkResult.Warnings.Select(e => new Li("[WARN] ", e))) { Visible = !checkResult.ValidNoWarnings },
                new ActionButtonContainer(
                    saveLink,
                    new ActionButtonLink() { InnerText = "Undo Changes", Solid = false, Color = ButtonColor.Orange, ConfirmationMessage = "Are you sure you want to cancel editing? Changes will be reverted.", ActionHandler = ActionHandlerDirective.Create(DeleteWorkingFile, this.PipelineId.ToString()), UpdateOnClose = this.UpdateAll(), Visible = pipelineChanged },
                    new PostBackButtonLink("Commit Changes", () =>
                    {
                        // Writing the item comes before deleting the working file, so the edits
                        // are persisted before their only other copy is removed. The cache is then
                        // invalidated so later reads see the new JSON. The redirect to the list
                        // uses the global flag when the pipeline itself is global.
                        RaftItems.WriteItem(PipelineId, WorkingPipeline.ToJson());
                        DeleteWorkingFile(PipelineId.ToString());
                        Privobex.BuildMaster.Pipelines.PipelineCache.InvalidateAll();
                        Context.Response.Redirect(ListPipelinesPage.BuildUrl(ApplicationId, PipelineId.ApplicationId.IsGlobal));
                    }) { Visible = checkResult.ValidNoWarnings, Color = ButtonColor.Cyan, Solid = false }
                )
            )
        );
    }
    private void CreatePipelineDetails()
    {
        // Details always come from the working copy, so unsaved edits show here. Last Modified,
        // however, reflects the saved raft item.
        var pipeline = this.WorkingPipeline;

        // The details modal link re-renders only this div plus the warning div.
        this.divPipelineDetails.Controls.Add(
            new TitledContainer(
                new TitledContainerHeading("Pipeline Details", new A(EditPipelineDetailsPage.BuildUrl(this.PipelineId), "edit details").ToModalLink(this.Update(this.divPipelineDetails))),
                new AhTable([
                    new AhTableRow("Name", pipeline.Name),
                    string.IsNullOrEmpty(pipeline.Description) ? new AhTableRow("Description", new I("none")) : new AhTableRow("Description", pipeline.Description),
                    new AhTableRow(new AhTableCell("Release Date Prompts") { Attributes = { { "rowspan", pipeline.ReleaseDatePrompts.Length.ToString() } } }, pipeline.ReleaseIterationDays is not null ? $"Target {pipeline.ReleaseIterationDays} days after last Target date" : "Prompt for Target date"),
                    .. from p in pipeline.ReleaseDatePrompts
                       where !p.Name.Equals("Target")
                       select new AhTableRow(DescribeReleaseDatePrompt(p)),
                    new AhTableRow("Color", new Span { Style = "background-color: " + pipeline.Color + "; color: " + WUtil.GetContrastingTextColor(pipeline.Color), Class = "color-box", InnerText = pipeline.Color ?? "none" }),
                    RaftPipelineInfo.Exists ? new AhTableRow("Last Modified", WUtil.FormatFriendlyUserActionTime(this.RaftPipelineInfo.ModifiedByUser, this.RaftPipelineInfo.LastWriteTime.DateTime)) : new AhTableRow("Last Modified", new I("new pipeline"))
                ])
            )
        );
    }
    private void PopulateVariableAndPromptsDiv(Div divVariables, PipelineStage stage)
    {
        // Variable edits can affect both the pipeline-level list and any stage's list, so every
        // variable link re-renders all stages and the pipeline variables together.
        var divRenderChange = this.Update(divAllPipelineStages, divPipelineVariables);

        var table = new AhTable();
        for (int i = 0; i < this.WorkingPipeline.TemplateVariables.Count; i++)
        {
            var variable = this.WorkingPipeline.TemplateVariables[i];

            // When no stage is given, variables scoped to any stage are skipped. When a stage is
            // given, only variables naming that stage are kept.
            if (stage is null && variable.PipelineStageNames.Count > 0)
                continue;

            if (stage is null || variable.PipelineStageNames.Contains(stage.Name))
            {
                object controlContents;
                if (variable.Type == VariableTemplateType.Constant)
                {
                    // Sensitive constants are masked before the prefix check, so a masked value
                    // always gets the "$" prefix.
                    var value = variable.Sensitive ? "*****" : variable.InitialValue ?? "";

                    // The prefix mirrors the value's shape. For example, a constant Hosts with
                    // value "@(a, b)" renders as "@Hosts = @(a, b)", one with "%(k: v)" renders
                    // with "%", and anything else renders with "$".
                    var prefix = value.StartsWith("@(") ? "@" : (value.StartsWith("%(") ? "%" : "$");

                    controlContents = new Element("code", $"{prefix}{variable.Name} = {value}");
                }
                else
                {
                    // Non-constant variables render as a prompt description using the type's
                    // description text instead of a value.
                    controlContents = new SimplePageControl($"Prompt for ${variable.Name} ", "(", variable.Type.GetDescription(), ")");
                }


                // Index i is the position in the full TemplateVariables list, which the edit page
                // and DeleteVariable both expect.
                controlContents = new A(controlContents) { Href = EditPipelineTemplateVariablePage.BuildUrl(this.PipelineId, i), Title = variable.Description }.ToModalLink(divRenderChange);

                InfoBlock customRendererBlock;
                if (!string.IsNullOrEmpty(variable.CustomRenderer))
                {
                    customRendererBlock = new InfoBlock("Custom Renderer") { BlockType = InfoBlockType.Warning, Solid = false, Title = "Render as " + variable.CustomRenderer };
                }
                else
                {
                    customRendererBlock = null;
                }

                table.AddRow(
                    new AhTableCell([controlContents, customRendererBlock]),
                    new SmallDeleteActionButton(ActionHandlerDirective.Create(DeleteVariable, this.PipelineId.ToString(), i, stage?.Name), "Are you sure you want to delete this variable?") { Visible = this.CanManage, UpdateOnClose = divRenderChange }
                );
            }
        }

        // With no matching variables, the table is replaced by a prompt box. Non-managers get
        // plain text instead of a modal link.
        if (table.Body.Rows.Count == 0)
        {
            object addInputPromptControl;
            if (!CanManage)
                addInputPromptControl = "Add an input prompt or constant";
            else
                addInputPromptControl = new A(EditPipelineTemplateVariablePage.BuildUrl(this.PipelineId, stage?.Name), "Add an input prompt or constant").ToModalLink(divRenderChange);


            divVariables.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading("Variables & Prompts", new A(ListAllPipelineVariablesPage.BuildUrl(this.PipelineId, this.ApplicationId), "view all") { Visible = this.CanManage }, " | ", new A(EditPipelineTemplateVariablePage.BuildUrl(this.PipelineId, stage?.Name), "add") { Visible = this.CanManage }.ToModalLink(divRenderChange)),
                    new InfoBox(addInputPromptControl, " to set variable values for your scripts prior to deployment.")
                )
            );
        }
        else
        {
            divVariables.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading("Variables & Prompts", new A(ListAllPipelineVariablesPage.BuildUrl(this.PipelineId, this.ApplicationId), "view all") { Visible = this.CanManage }, " | ", new A(EditPipelineTemplateVariablePage.BuildUrl(this.PipelineId, stage?.Name), "add") { Visible = this.CanManage }.ToModalLink(divRenderChange)),
                    table,
                    new Div("There are no variable prompts defined.") { Visible = !table.Visible }
                )
                {
                    Class = "pipeline-variable"
                }
            );
        }
    }

    private void CreateAllPipelineStages()
    {
        var timeline = new Timeline4();
        this.divAllPipelineStages.Controls.Add(timeline);
        foreach (var stage in this.WorkingPipeline.Stages)
        {
            timeline.Add(
                new Timeline4.Timeline4Item(this.WorkingPipeline, stage)
                {
                    Attributes =
                    {
                        { "data-name", stage.Name },
                        { "title", "Click to show only this stage" }
                    }
                }
            );

            this.divAllPipelineStages.Controls.Add(this.BuildPipelineStageDiv(stage));
        }
    }

    /// <summary>
    /// Builds the box for one stage. It holds a details strip, a requirements table, a two-column
    /// area with stage variables and deployment steps, and a promotion footer. Each sub-div is its
    /// own partial-render target, so an edit inside a stage only rebuilds that part. The data-name
    /// attribute matches the timeline item added for the same stage.
    /// </summary>
    private Div BuildPipelineStageDiv(PipelineStage stage)
    {
        var divPipelineStage = new Div
        {
            Attributes =
            {
                { "data-name", stage.Name }
            },
            Class = "pipeline-stage-container"
        };

        var divStageParent = new Div();
        var divStageRequirements = new Div();
        var divDeploymentSteps = new Div();
        var divStageFooter = new Div();
        var divStageSettings = new Div();


        // The strip is hidden when there is neither a description nor multiple active builds, so
        // no empty box appears.
        divStageParent.Controls.Add(
            new Div(
                new InfoBox(InfoBoxType.Information, new P(stage.Description)) { Visible = !(string.IsNullOrEmpty(stage.Description)) },
                new InfoBox(InfoBoxType.Warning, "Multiple active builds are enabled.") { Visible = stage.AllowMultipleActiveBuilds == true }
            )
            {
                Class = "pipeline-stage-details",
                Visible = (!string.IsNullOrEmpty(stage.Description) || stage.AllowMultipleActiveBuilds == true),
            }
        );


        var tblContainerRequirements = new AhTable { Class = "pipeline-stage-reqs" };

        var checks = stage.Gate.AutomatedChecks;
        // The issues row appears when closed issues are required or any statuses are listed. A
        // status list takes precedence in the label, for example "All issues must be in status:
        // Resolved, Closed".
        if (checks.Issues.Closed || checks.Issues.Statuses.Count > 0)
        {
            tblContainerRequirements.AddRow(
                new A(EditAutomatedChecksIssuesPage.BuildUrl(this.PipelineId, stage.Name), checks.Issues.Statuses.Any() ? "All issues must be in status: " + string.Join(", ", checks.Issues.Statuses) : "All issues must be closed").ToModalLink(this.UpdateStage(divStageRequirements)),
                new SmallDeleteActionButton(ActionHandlerDirective.Create(DeleteIssuesCheck, this.PipelineId.ToString(), stage.Name)) { UpdateOnClose = this.UpdateStage(divStageRequirements) }
            );
        }
        // Any value other than Ignore adds a row. Pass reads "All tests must pass", and every
        // other non-Ignore value reads "No unit tests must fail".
        if (checks.Tests != UnitTestRequirements.Ignore)
        {
            tblContainerRequirements.AddRow(
                new A(EditAutomatedChecksTestsPage.BuildUrl(this.PipelineId, stage.Name), checks.Tests == UnitTestRequirements.Pass ? "All tests must pass" : "No unit tests must fail").ToModalLink(this.UpdateStage(divStageRequirements)),
                new SmallDeleteActionButton(ActionHandlerDirective.Create(DeleteTestsCheck, this.PipelineId.ToString(), stage.Name)) { UpdateOnClose = this.UpdateStage(divStageRequirements) }
            );
        }

        if (checks.PackageOpenIssues)
        {
            tblContainerRequirements.AddRow(
                new A(EditAutomatedChecksPackagesPage.BuildUrl(this.PipelineId, stage.Name), "No noncompliant packages").ToModalLink(this.UpdateStage(divStageRequirements)),
                new SmallDeleteActionButton(ActionHandlerDirective.Create(DeletePackagesCheck, this.PipelineId.ToString(), stage.Name)) { UpdateOnClose = this.UpdateStage(divStageRequirements) }
            );
        }

        // The open-issues row deletes through DeletePackagesCheck, which clears only
        // PackageOpenIssues; the unstable-package row deletes through DeletePackageUnstableCheck.
        if (checks.PackageUnstable)
        {
            tblContainerRequirements.AddRow(
                new A(EditAutomatedChecksPackagesPage.BuildUrl(this.PipelineId, stage.Name), "No unstable (prerelease) dependencies").ToModalLink(this.UpdateStage(divStageRequirements)),
                new SmallDeleteActionButton(ActionHandlerDirective.Create(DeletePackageUnstableCheck, this.PipelineId.ToString(), stage.Name)) { UpdateOnClose = this.UpdateStage(divStageRequirements) }
            );
        }


        // The Variables check is a text block of name=value lines, rendered as a list by parseVars
        // below.
        if (!string.IsNullOrWhiteSpace(checks.Variables))
        {
            tblContainerRequirements.AddRow(
                new A(parseVars(checks.Variables)) { Href = EditAutomatedChecksVariablesPage.BuildUrl(this.PipelineId, stage.Name), Class = "variable-values" }.ToModalLink(this.UpdateStage(divStageRequirements)),
                new SmallDeleteActionButton(ActionHandlerDirective.Create(DeleteVariablesCheck, this.PipelineId.ToString(), stage.Name)) { UpdateOnClose = this.UpdateStage(divStageRequirements) }
            );
        }

        // Each gate list becomes one row per item, with the item's position from IndexOf used as
        // the index. The modal and the delete handler both address the list by that index.
        tblContainerRequirements.Body.Rows.AddRange(
            from a in stage.Gate.AutomaticApprovals
            let i = stage.Gate.AutomaticApprovals.IndexOf(a)
            select new AhTableRow(
                new A(EditPromotionRequirementPage.BuildUrl(this.PipelineId, stage.Name, i), a.GetDescription().ToString()).ToModalLink(this.UpdateStage(divStageRequirements)),
                new SmallDeleteActionButton(ActionHandlerDirective.Create(DeletePromotionRequirement, this.PipelineId.ToString(), stage.Name, i)) { UpdateOnClose = this.UpdateStage(divStageRequirements) }
            )
        );
        // User and group approvals share DeleteManualApproval and EditManualApprovalPage. The
        // boolean argument tells the handler which of the two lists the index belongs to.
        tblContainerRequirements.Body.Rows.AddRange(
            from u in stage.Gate.UserApprovals
            let i = stage.Gate.UserApprovals.IndexOf(u)
            select new AhTableRow(
                new AhTableCell(new A(EditManualApprovalPage.BuildUrl(this.PipelineId, stage.Name, i, false), u.Description ?? "(no description)").ToModalLink(this.UpdateStage(divStageRequirements))) { Class = "user" },
                new SmallDeleteActionButton(ActionHandlerDirective.Create(DeleteManualApproval, this.PipelineId.ToString(), stage.Name, false, i)) { UpdateOnClose = this.UpdateStage(divStageRequirements) }
            )
        );
        tblContainerRequirements.Body.Rows.AddRange(
            from g in stage.Gate.GroupApprovals
            let i = stage.Gate.GroupApprovals.IndexOf(g)
            select new AhTableRow(
                new AhTableCell(new A(EditManualApprovalPage.BuildUrl(this.PipelineId, stage.Name, i, true), g.Description ?? "(no description)").ToModalLink(this.UpdateStage(divStageRequirements))) { Class = "group" },
                new SmallDeleteActionButton(ActionHandlerDirective.Create(DeleteManualApproval, this.PipelineId.ToString(), stage.Name, true, i)) { UpdateOnClose = this.UpdateStage(divStageRequirements) }
            )
        );

        // Managers get a modal link for each window. Everyone else gets the same description as
        // plain HTML, and the delete button is hidden for them.
        tblContainerRequirements.Body.Rows.AddRange(
            from window in stage.Gate.DeploymentWindows
            let index = stage.Gate.DeploymentWindows.IndexOf(window)
            select new AhTableRow(
                new AhTableCell(new A
                {
                    Href = EditDeploymentWindowPage.BuildUrl(this.PipelineId, stage.Name, index),
                    InnerHtml = "Deployment Window: " + window.GetDescription().ToHtml(),
                    Visible = this.CanManage
                }.ToModalLink(UpdateStage(divStageRequirements)), new LiteralHtml(window.GetDescription().ToHtml()) { Visible = !this.CanManage }),
                new SmallDeleteActionButton(ActionHandlerDirective.Create(DeleteDeploymentWindow, this.PipelineId.ToString(), stage.Name, index), "Are you sure you want to delete this deployment window?") { Visible = this.CanManage, UpdateOnClose = this.UpdateStage(divStageRequirements) }
            )
        );

        // Splits on line breaks, dropping empty lines, and then on the first '=' only. For
        // example, "Env=Prod\nUrl=a=b" gives the items "Env = Prod" and "Url = a=b". A line with
        // no '=' has one part, so l[1] throws inside the try while ToList runs. The error block
        // then replaces the whole list, with the exception message as its tooltip.
        ISimpleControl parseVars(string log)
        {
            if (string.IsNullOrWhiteSpace(log))
                return new Span("No variable value requirements");

            try
            {
                var items = from v2 in log.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                            let parts = v2.Split(['='], 2)
                            select parts;

                return new Ul(items.Select(l => new Li(l[0] + " = " + l[1])).ToList());
            }
            catch (Exception ex)
            {
                return new InfoBlock("Error parsing variable requirements") { BlockType = InfoBlockType.Error , Solid = true, Attributes = { { "title", ex.Message } } };
            }
        }

        // The checks above and the approval rows all feed the same table. An empty table therefore
        // means no gate configuration at all, and the heading is replaced by an "add" prompt.
        if (tblContainerRequirements.Body.Rows.Count == 0)
        {
            object addInputPromptControl = "Add a stage requirement";
            if (this.CanManage)
                addInputPromptControl = new A(addInputPromptControl) { Href = SelectStageRequirementPage.BuildUrl(this.PipelineId, stage.Name) }.ToModalLink(this.UpdateStage(divStageRequirements));

            divStageRequirements.Controls.Add(
                new InfoBox(addInputPromptControl, " to prevent deployment to this stage when manual approvals, variable values, and other conditions aren't met.")
            );
        }
        else
        {
            divStageRequirements.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading("Stage Requirements (Checks & Approval Gates)", new ActionButtonContainer(new A(SelectStageRequirementPage.BuildUrl(this.PipelineId, stage.Name), "add") { Visible = this.CanManage }.ToModalLink(this.UpdateStage(divStageRequirements)))),
                    tblContainerRequirements
                )
            );
        }

        // Stage-scoped variables fill the left column of the two-column area next to the
        // deployment steps.
        this.PopulateVariableAndPromptsDiv(divStageSettings, stage);

        var tblDeploymentSteps = new AhTable() { Class = "deployment-steps" };
        // Sequential stages give each target its own group keyed by position plus one, for keys
        // 1..n. Parallel stages group targets by ParallelGrouping, with null or non-positive
        // values collected under key 0, which sorts first. For example, groupings null, 2, 2 give
        // group 0 with one target and group 2 with two.
        var targetGroups = stage.TargetExecutionMode == TargetExecutionMode.Sequential
            ? stage.Targets.GroupBy(s => stage.Targets.IndexOf(s) + 1).OrderBy(g => g.Key)
            : stage.Targets.GroupBy(g => (g.ParallelGrouping ?? 0) > 0 ? g.ParallelGrouping.Value : 0).OrderBy(g => g.Key);

        foreach (var targetGrouping in targetGroups)
        {
            var targetsInGroup = targetGrouping.ToList();

            foreach (var target in targetsInGroup)
            {
                var row = new AhTableRow();

                var groupIndex = stage.Targets.IndexOf(target); // assume target exists, we want the literal index in the stage (even if we're showing in parallel)

                // Only the first row of a group gets the hook cell. It spans the group's rows, so
                // later rows in the group have one cell fewer.
                if (targetsInGroup.IndexOf(target) == 0)
                {
                    // Positive keys show the group number before the hook symbol. Key 0, the
                    // ungrouped parallel targets, shows a different symbol with no number.
                    var hook = targetGrouping.Key > 0 ? $"{targetGrouping.Key}\u27A7\xFE0E" : "\u27A5\xFE0E\xFE0E";

                    var groupCell = new AhTableCell(new Span(hook) { Style = "font-family: \"Segoe UI Symbol\";" });
                    if (targetsInGroup.Count > 1)
                        groupCell.Attributes.Add("rowspan", targetsInGroup.Count.ToString());

                    row.Cells.Add(groupCell);
                }

                object serverLabel;
                // The label describes where the target's script runs. Specific servers show at
                // most three names, followed by ", ..." when there are more, so five names display
                // the first three. The environment suffix is hidden when no environment name is
                // set.
                switch (target.DefaultServerContext)
                {
                    case DefaultTargetServerContext.NotSet:
                        serverLabel = new InfoBlock(InfoBlockType.Help, "to localhost (default)") { Title = "No pipeline target has been set, which means this will target the local BuildMaster server.", Solid = false };
                        break;
                    case DefaultTargetServerContext.ServerPool:
                        serverLabel = new SimplePageControl("to any " + target.ServerRoleNames.FirstOrDefault() + " server", new I(" (in " + target.EnvironmentName + ")") { Visible = !string.IsNullOrWhiteSpace(target.EnvironmentName) });
                        break;
                    case DefaultTargetServerContext.SpecificServersByName:
                        serverLabel = new SimplePageControl("to " + string.Join(", ", target.ServerNames.Take(3)), new LiteralHtml(", ...") { Visible = target.ServerNames.Count > 3 }, new I(" (in " + target.EnvironmentName + ")") { Visible = !string.IsNullOrWhiteSpace(target.EnvironmentName) });
                        break;
                    case DefaultTargetServerContext.AllActiveServersInEnvironment:
                        serverLabel = "to all servers in " + target.EnvironmentName;
                        break;
                    case DefaultTargetServerContext.AllActiveServersWithRole:
                        serverLabel = new SimplePageControl("to all " + string.Join(", ", target.ServerRoleNames) + " servers", new I(" (in " + target.EnvironmentName + ")") { Visible = !string.IsNullOrWhiteSpace(target.EnvironmentName) });
                        break;
                    case DefaultTargetServerContext.DoNotModify:
                    default:
                        serverLabel = new SimplePageControl("with custom targeting", new I(" (in " + target.EnvironmentName + ")") { Visible = !string.IsNullOrWhiteSpace(target.EnvironmentName) });
                        break;
                }
                row.Cells.Add(new AhTableCell(new OtterScriptHyperlink(target.ScriptId, ApplicationId), " ", serverLabel));

                // The edit and delete buttons use groupIndex, the target's literal position in
                // stage.Targets, so they remain correct when targets are regrouped for display.
                row.Cells.Add(
                    new AhTableCell(
                        new SmallEditButton() { Href = EditTargetPage.BuildUrl(this.PipelineId, stage.Name, groupIndex), Visible = this.CanManage }.ToModalLink(this.UpdateStage(divDeploymentSteps)),
                        new SmallDeleteActionButton(ActionHandlerDirective.Create(DeleteTarget, this.PipelineId.ToString(), stage.Name, groupIndex)) { ConfirmationMessage = "Are you sure you want to delete this step?", UpdateOnClose = this.UpdateStage(divDeploymentSteps) , Visible = this.CanManage }
                    )
                );

                tblDeploymentSteps.AddRow(row);
            }
        }


        // Collects the listeners for this stage's deploy events, grouped by event type and ordered
        // by the enum value. Each group is rendered as a run of rows marked "first" and "last" for
        // styling.
        var scriptListeners = from e in this.WorkingPipeline.EventListeners
                              where e.Event is PipelineEvent.BeforeStageDeploy or PipelineEvent.StageDeploySuccess or PipelineEvent.StageDeployFailure
                              where e.PipelineStageNames.Contains(stage.Name)
                              group e by e.Event into g
                              orderby g.Key ascending
                              select g;
        foreach (var g in scriptListeners)
        {
            var eventGroup = g.ToList();

            foreach (var e in eventGroup)
            {
                var row = new AhTableRow() { Class = e.Event.ToString() };

                if (eventGroup.IndexOf(e) == 0)
                    row.Classes.Add("first");

                if (eventGroup.IndexOf(e) == eventGroup.Count - 1)
                    row.Classes.Add("last");

                // The edit and delete index is the listener's position in the whole pipeline's
                // listener list, the same index that DeleteEventListener removes.
                var index = this.WorkingPipeline.EventListeners.IndexOf(e);
                var desc = e.GetDescription();

                if (eventGroup.IndexOf(e) == 0)
                {
                    // Success and failure groups get their own symbol. BeforeStageDeploy and any
                    // other event fall through to the default symbol.
                    var hook = e.Event switch
                    {
                        PipelineEvent.StageDeploySuccess => "\u2714\xFE0E",
                        PipelineEvent.StageDeployFailure => "\u26D4\xFE0E",
                        _ => "\u23F3\xFE0E\xFE0E",
                    };

                    var groupCell = new AhTableCell(new Span(hook) { Style = "font-family: \"Segoe UI Symbol\";", Title = e.Event.ToString() });
                    if (eventGroup.Count > 1)
                        groupCell.Attributes.Add("rowspan", eventGroup.Count.ToString());



                    row.Cells.Add(groupCell);
                }
                row.Cells.Add(
                    new AhTableCell(new LiteralHtml(desc.ShortDescription.ToHtml()))
                );

                row.Cells.Add(
                    new AhTableCell(
                        new SmallEditButton() { Visible = this.CanManage, Href = EditPipelineEventListenerPage.BuildUrl(this.PipelineId, index) }.ToModalLink(this.UpdateStage(divDeploymentSteps)),
                        new SmallDeleteActionButton(ActionHandlerDirective.Create(DeleteEventListener, this.PipelineId.ToString(), index)) { Visible = this.CanManage, UpdateOnClose = this.UpdateStage(divDeploymentSteps) , ConfirmationMessage = "Are you sure you want to delete this event listener?"}
                    )
                );

                // Before-deploy rows are inserted at their position within the group, which puts
                // them at the top of the table ahead of all target rows. For example, two such
                // listeners go to rows 0 and 1. Success and failure rows are appended after the
                // targets.
                if (e.Event == PipelineEvent.BeforeStageDeploy)
                {
                    tblDeploymentSteps.Body.Rows.Insert(eventGroup.IndexOf(e), row);
                }
                else
                {
                    tblDeploymentSteps.AddRow(row);
                }

            }
        }

        // The count includes event rows, so a stage with only listeners still shows the Deployment
        // Steps table.
        if (tblDeploymentSteps.Body.Rows.Count == 0)
        {
            object addStepControl;
            if (!this.CanManage)
                addStepControl = "Add a step";
            else
                addStepControl = new A(EditTargetPage.BuildUrl(this.PipelineId, stage.Name), "Add a step") { Visible = this.CanManage }.ToModalLink(this.UpdateStage(divDeploymentSteps));

            divDeploymentSteps.Controls.Add(
                InfoBox.Warning(
                    new H2("No Deployment Steps"),
                    new P(addStepControl, " to this stage, such as a script that will deploy to your servers or send an email notification.")
                )
            );
        }
        else
        {
            divDeploymentSteps.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading("Deployment Steps", new A(EditTargetPage.BuildUrl(this.PipelineId, stage.Name), "add step") { Visible = this.CanManage }.ToModalLink(this.UpdateStage(divDeploymentSteps))),
                    tblDeploymentSteps
                )
            );
        }

        // The last stage has no next stage to promote to, so it gets no promotion footer.
        if (this.WorkingPipeline.Stages.Last() != stage)
        {
            // The same toggle handler serves both states. Clicking flips AutoPromote and
            // re-renders just the footer.
            var promotionToggle = ActionHandlerDirective.Create(ToggleAutomaticBuild, this.PipelineId.ToString(), stage.Name);
            if (stage.AutoPromote)
            {
                divStageFooter.Controls.Add(
                    InfoBox.Success(
                        "\u26A1 ",
                        new ActionHyperLink(promotionToggle, "Automatically promote") { UpdateOnClose = this.UpdateStage(divStageFooter) },
                        " to the next stage after a successful deployment."
                    )
                );
            }
            else
            {
                divStageFooter.Controls.Add(
                    new InfoBox(
                        new Span("\u26A1 ") { Style = "opacity: 0.2" },
                        new ActionHyperLink(promotionToggle, "Manually promote") { UpdateOnClose = this.UpdateStage(divStageFooter) },
                        " to the next stage after a successful deployment."
                    )
                );
            }
        }

        divPipelineStage.Controls.Add(
            new TitledBox(
                new TitledBoxHeading(stage.Name + " Stage", new A(EditStagePage.BuildUrl(this.PipelineId, stage.Name), "edit").ToModalLink(this.UpdateAllStages())),
                divStageParent,
                divStageRequirements,
                new TwoColumnContainer(divStageSettings, divDeploymentSteps),
                divStageFooter
            )
            {
                Class = "pipeline-stage"
            }
        );

        // A separator follows every stage box, including the last one.
        divPipelineStage.Controls.Add(
            new Div(
                new Span(" ")
                {
                    Class = "triangle-down"
                }
            )
            {
                Class = "pipeline-stage-separator"
            }
        );


        return divPipelineStage;
    }

    /// <summary>
    /// A prompt without DefaultStartDays asks for its date. Otherwise it is described relative to
    /// the Target date, with the duration defaulting to 1. For example, Freeze with 5 start days
    /// and no duration gives "Freeze 5 days from current Target for 1 days".
    /// </summary>
    internal static string DescribeReleaseDatePrompt(ReleaseDatePrompt prompt)
    {
        if (prompt.DefaultStartDays is null)
            return "Prompt for " + prompt.Name + " date";

        return $"{prompt.Name} {prompt.DefaultStartDays} days from current Target for {prompt.DefaultDuration ?? 1} days";
    }

    #region Event Handlers


    /// <summary>
    /// This is the shared path for every Ajax edit. It parses the ID, checks Pipelines_ManagePipeline rights
    /// for the pipeline's application, then loads, edits and saves the working copy. A malformed
    /// ID, or a failed privilege check, stops the edit before anything is saved.
    /// </summary>
    private static void EditWorkingPipeline(string id, Action<Pipeline> editAction)
    {
        var pipeId = RaftItemId.Parse(id);

        UserContext.Current.ValidatePrivileges(new ScopedTask(BuildMasterSecuredTask.Pipelines_ManagePipeline, pipeId.ApplicationId));

        var pipeline = GetWorkingPipeline(pipeId);
        editAction(pipeline);
        SaveWorkingPipeline(pipeId, pipeline);
    }
    /// <summary>
    /// Looks the stage up by name inside the shared edit path. When no stage has that name, the
    /// action is skipped, but the pipeline is still loaded, checked and saved through
    /// EditWorkingPipeline.
    /// </summary>
    private static void EditWorkingPipelineStage(string id, string stageName, Action<PipelineStage> editAction)
    {
        EditWorkingPipeline(id, pipeline =>
        {
            var stage = pipeline?.TryGetStage(stageName);
            if (stage is not null)
            {
                editAction(stage);
            }
        });
    }





    /// <summary>
    /// The group flag and the index come from the approval row that was clicked. True selects
    /// GroupApprovals and false selects UserApprovals.
    /// </summary>
    [AjaxMethod]
    private static void DeleteManualApproval(string id, string stageName, bool group, int index)
    {
        if (group)
        {
            EditWorkingPipelineStage(id, stageName, s => s.Gate.GroupApprovals.RemoveAt(index));
        }
        else
        {
            EditWorkingPipelineStage(id, stageName, s => s.Gate.UserApprovals.RemoveAt(index));
        }
    }
    [AjaxMethod]
    private static void DeletePromotionRequirement(string id, string stageName, int index)
    {
        EditWorkingPipelineStage(id, stageName, s => s.Gate.AutomaticApprovals.RemoveAt(index));
    }
    [AjaxMethod]
    private static void DeleteDeploymentWindow(string id, string stageName, int index)
    {
        EditWorkingPipelineStage(id, stageName, s => s.Gate.DeploymentWindows.RemoveAt(index));
    }
    /// <summary>
    /// The index refers to the whole pipeline's EventListeners list. The pipeline-level table and
    /// the stage tables both pass that global position.
    /// </summary>
    [AjaxMethod]
    private static void DeleteEventListener(string id, int index)
    {
        EditWorkingPipeline(id, s => s.EventListeners.RemoveAt(index));
    }
    /// <summary>
    /// Resetting to Closed false with no statuses matches exactly the case in which
    /// BuildPipelineStageDiv omits the issues row.
    /// </summary>
    [AjaxMethod]
    private static void DeleteIssuesCheck(string id, string stageName)
    {
        EditWorkingPipelineStage(id, stageName, s => s.Gate.AutomatedChecks.Issues = new BuildMaster.Pipelines.Issues() { Closed = false, Statuses = [] });
    }
    /// <summary>
    /// Ignore is the value for which the tests row is not rendered.
    /// </summary>
    [AjaxMethod]
    private static void DeleteTestsCheck(string id, string stageName)
    {
        EditWorkingPipelineStage(id, stageName, s => s.Gate.AutomatedChecks.Tests = Privobex.BuildMaster.Pipelines.UnitTestRequirements.Ignore);
    }
    [AjaxMethod]
    private static void DeletePackagesCheck(string id, string stageName)
    {
        EditWorkingPipelineStage(id, stageName, s => s.Gate.AutomatedChecks.PackageOpenIssues = false);
    }
    [AjaxMethod]
    private static void DeletePackageUnstableCheck(string id, string stageName)
    {
        EditWorkingPipelineStage(id, stageName, s => s.Gate.AutomatedChecks.PackageUnstable = false);
    }
    /// <summary>
    /// A null Variables value fails the IsNullOrWhiteSpace check, so the variables row disappears.
    /// </summary>
    [AjaxMethod]
    private static void DeleteVariablesCheck(string id, string stageName)
    {
        EditWorkingPipelineStage(id, stageName, s => s.Gate.AutomatedChecks.Variables = null);
    }
    /// <summary>
    /// The index is the target's literal position in stage.Targets, as computed in groupIndex, not
    /// its position in the displayed grouping.
    /// </summary>
    [AjaxMethod]
    private static void DeleteTarget(string id, string stageName, int index)
    {
        EditWorkingPipelineStage(id, stageName, s => s.Targets.RemoveAt(index));
    }

    /// <summary>
    /// With a stage name, the handler only detaches the variable from that stage. It removes the
    /// variable entirely once no stage names remain. For example, a variable on Test and Prod
    /// deleted from Test stays on Prod. Without a stage name, the variable is removed outright.
    /// </summary>
    [AjaxMethod]
    private static void DeleteVariable(string id, int index, string stageName = null)
    {
        EditWorkingPipeline(id, p =>
        {
            if (!string.IsNullOrEmpty(stageName))
            {
                p?.TemplateVariables[index].PipelineStageNames.Remove(stageName);
                if (p?.TemplateVariables[index].PipelineStageNames.Count <= 0)
                    p.TemplateVariables.RemoveAt(index);
            }
            else
            {
                p?.TemplateVariables.RemoveAt(index);
            }

        });
    }
    /// <summary>
    /// Flips AutoPromote. The footer is rebuilt afterwards and shows the other wording.
    /// </summary>
    [AjaxMethod]
    private static void ToggleAutomaticBuild(string id, string stageName)
    {
        EditWorkingPipelineStage(id, stageName, s => s.AutoPromote = !s.AutoPromote);
    }

    /// <summary>
    /// Builds a partial render for the given elements with the warning div always added, because
    /// any edit can change whether the pipeline is dirty or valid.
    /// </summary>
    private PartialRenderDirective Update(params Element[] el)
    {
        return new PartialRenderDirective([.. el, this.divUnsavedWarning]);
    }
    /// <summary>
    /// Used by links that add, rename or reorder stages, where the whole stage list and the
    /// timeline must be rebuilt.
    /// </summary>
    private PartialRenderDirective UpdateAllStages()
    {
        return new PartialRenderDirective(this.divAllPipelineStages, this.divUnsavedWarning);
    }
    /// <summary>
    /// Passes the stage sub-divs along with the warning div to Update, so a stage-level edit
    /// refreshes only its part of the stage box.
    /// </summary>
    private PartialRenderDirective UpdateStage(params Element[] el)
    {
        return this.Update([.. el, this.divUnsavedWarning]);
    }
    /// <summary>
    /// Used by Undo Changes, where reverting the working copy can change every region of the page.
    /// </summary>
    private PartialRenderDirective UpdateAll()
    {
        return this.Update(this.divAllPipelineStages, this.divPipelineDetails, this.divPipelineVariables, this.divUnsavedWarning);
    }

    #endregion

    /// <summary>
    /// The page's own stylesheet and script are always added. The dark-mode stylesheet comes after
    /// them only when dark mode is on.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/pipelines/pipelineoverviewpage.cs.css"));
        this.IncludeClientResource(new JavascriptResource("/pages/pipelines/pipelineoverviewpage.cs.js"));

        if (this.IsDarkModeEnabled)
        {
            this.IncludeClientResource(new StylesheetResource("/pages/pipelines/pipelineoverviewpage.cs.darkmode.css"));
        }
    }
}
