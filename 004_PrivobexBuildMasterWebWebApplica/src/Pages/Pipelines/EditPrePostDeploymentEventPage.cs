/*
 * Three modal pages edit a pipeline that the shared PipelineEditorPage base exposes as
 * WorkingPipeline and identifies by PipelineId. The first page only declares its query arguments
 * and a URL builder for a stage's deployment event. The release date page lists the pipeline's
 * prompts and links out to other pages or action handlers that add, edit and delete them. The
 * stage page builds a form for a new or existing stage. Its save callback copies the form values
 * into the stage, places it at the chosen position, and then saves and closes.
 */
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;

[ModalPage(MinimumWidth = 650, MinimumHeight = 450)]
[CanonicalUrl("/pipelines/stage-event")]
[SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ManagePipeline)]
internal sealed class EditPrePostDeploymentEventPage : PipelineEditorPage
{
    [QueryStringArgument]
    public string Stage { get; set; }
    [QueryStringArgument]
    public bool Pre { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? Index { get; set; }

    /// <summary>
    /// Each argument is passed under the same name as its query-string property, so the page can
    /// bind them when it is requested; Index is the only one declared optional.
    /// </summary>
    public static string BuildUrl(RaftItemId pipelineId, string stageName, bool pre, int? index = null)
    {
        return HttpArgumentProvider.BuildUrl<EditPrePostDeploymentEventPage>(Arg("PipelineId", pipelineId), Arg("Stage", stageName), Arg("Pre", pre), Arg("Index", index));
    }
}

[ModalPage]
[PageTitle("Edit Pipeline Release Date Prompts")]
[CanonicalUrl("/pipelines/edit-release-date-prompts")]
[SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ManagePipeline)]
internal sealed class EditReleaseDatePrompts : PipelineEditorPage
{
    public static string BuildUrl(RaftItemId pipelineId)
    {
        return BuildUrlBase<EditReleaseDatePrompts>(Arg("PipelineId", pipelineId));
    }

    protected override void CreateChildControls()
    {
        // Without a working pipeline there is nothing to show, so the modal closes, and the early
        // return keeps the code below from dereferencing null.
        if (WorkingPipeline is null)
        {
            CloseModalWindow();
            return;
        }

        var tbl = new AhTable();
        // The prompt named "Target" is handled specially: it gets plain text instead of an edit
        // link, and its delete button is hidden, so this page cannot remove it.
        foreach (var prompt in WorkingPipeline.ReleaseDatePrompts)
        {
            tbl.AddRow(
                prompt.Name != "Target" ? new A(AddPromptDatePage.BuildUrl(PipelineId, prompt.Name), prompt.Name) : (object)"Target",
                getPromptText(prompt),
                new SmallDeleteActionButton(ActionHandlerDirective.Create<string, string>(PipelineOverviewPage.DeleteReleaseDatePrompt, PipelineId.ToString(), prompt.Name))
                {
                    // The page reloads after a delete so the table drops the deleted row.
                    RefreshOnClose = true,
                    ConfirmationMessage = "Are you sure you would like to delete this release date prompt?",
                    Visible = prompt.Name != "Target"
                }
            );
        }

        this.MainContent.Add(
            new InfoBox(new P("The release dates specified in this pipeline will be prompted to be updated when creating and editing a new release while using this pipeline.")),
            tbl,
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(AddPromptDatePage.BuildUrl(PipelineId), "Add Date Prompt") { Color = ButtonColor.Secondary, Solid = false }
                ),
                new PostBackButtonLink("Save", () => { Context.Response.Redirect(EditPipelineDetailsPage.BuildUrl(PipelineId)); })
            )
        );
    }

    /// <summary>
    /// For Target, a ReleaseIterationDays of 14 gives "Target 14 days after last Target date". For
    /// another prompt, DefaultStartDays 3 with a null DefaultDuration gives "3 days from Target for
    /// 1 days".
    /// </summary>
    string getPromptText(ReleaseDatePrompt prompt)
    {
        if (prompt.Name == "Target")
        {
            if (WorkingPipeline.ReleaseIterationDays is null)
                return "Prompt for Target date";
            return $"Target {WorkingPipeline.ReleaseIterationDays} days after last Target date";
        }

        if (prompt.DefaultStartDays is null)
            return "Prompt for " + prompt.Name + " date";

        return $"{prompt.DefaultStartDays} days from Target for {prompt.DefaultDuration ?? 1} days";
    }
}

[ModalPage(MinimumWidth = 650, MinimumHeight = 450)]
[CanonicalUrl("/pipelines/edit-stage")]
[SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ManagePipeline)]
internal sealed class EditStagePage : PipelineEditorPage
{
    [QueryStringArgument(IsOptional = true)]
    public string? StageName { get; set; }

    public static string BuildUrl(RaftItemId pipelineId, string? stageName = null)
    {
        return HttpArgumentProvider.BuildUrl<EditStagePage>(Arg("PipelineId", pipelineId), Arg("StageName", stageName));
    }

    protected override void CreateChildControls()
    {
        if (WorkingPipeline is null)
        {
            CloseModalWindow();
            return;
        }

        // A null stage means the page creates a stage, and index then stays null; the save
        // callback uses that null to choose between adding and moving.
        var stage = WorkingPipeline.Stages.TryGetStage(StageName);
        int? index = stage is null ? null : WorkingPipeline.Stages.IndexOf(stage);

        this.Title = (stage is null ? "Create" : "Edit") + " Pipeline Stage";

        var txtName = new AhTextInput() { Value = stage?.Name, Required = true };
        var txtDescription = new AhTextArea() { Value = stage?.Description, Rows = 5 };
        // "No" is preselected only when an existing stage is explicitly false. For a new stage, or
        // a null value, neither condition holds, so neither item is preselected.
        var ddlAllowMultipleActiveBuilds = new SelectList(
            new SelectListItem("No (reject earlier builds when a new build enters this stage)", "false", stage?.AllowMultipleActiveBuilds == false),
            new SelectListItem("Yes", "true", stage?.AllowMultipleActiveBuilds ?? false)
        );
        // Each item's value is the stage's zero-based index, and the stage's current position is
        // preselected. A new stage also gets a preselected "Final stage" item with an empty value.
        var ddlSequence = new SelectList(
            WorkingPipeline.Stages.Select((s, i) => new SelectListItem($"{i} - {s.Name}", i.ToString(), i == index))
        );
        if (stage is null)
            ddlSequence.Items.Add(new SelectListItem("Final stage", "", true));

        this.MainContent.Add(
            new SlimFormField("Name:", txtName),
            new SlimFormField("Description:", txtDescription),
            new SlimFormField("Pipeline position:", ddlSequence) { HelpText = "Changing this value will move the pipeline stage to a new position in the pipeline.", Visible = WorkingPipeline.Stages.Count > 0 },
            new SlimFormField("Multiple active builds:", ddlAllowMultipleActiveBuilds),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(stage is not null ? DeleteStagePage.BuildUrl(PipelineId, StageName) : "#", "Delete Stage")
                    {
                        Class = "button solid red extra-margin",
                        Visible = stage is not null
                    }
                ),
                new PostBackButtonLink(
                    "Save Stage",
                    () =>
                    {
                        // A new stage object is created only on save, so cancelling the modal
                        // leaves the pipeline untouched.
                        if (stage is null)
                            stage = new PipelineStage();

                        stage.Name = txtName.Value;
                        stage.Description = txtDescription.Value;
                        // Any value that does not parse as a boolean stores null.
                        stage.AllowMultipleActiveBuilds = bool.TryParse(ddlAllowMultipleActiveBuilds.SelectedValue, out var allowMultipleActiveBuilds) ? allowMultipleActiveBuilds : null;

                        // A new stage is appended before its position is read, so Count already
                        // includes it. With 3 stages, Count becomes 4, and "Final stage" (empty,
                        // so 4) leaves it last. Choosing 1 is less than 4, so the stage moves to
                        // index 1.
                        if (index is null)
                        {
                            WorkingPipeline.Stages.Add(stage);
                            int newOrder = ddlSequence.SelectedValue.ParseInt() ?? WorkingPipeline.Stages.Count;
                            if (newOrder < WorkingPipeline.Stages.Count)
                                WorkingPipeline.ResequenceStage(stage, newOrder);
                        }
                        else
                        {
                            // An existing stage moves only when the chosen index differs from its
                            // current one; an unparsable value falls back to Count.
                            int newOrder = ddlSequence.SelectedValue.ParseInt() ?? WorkingPipeline.Stages.Count;
                            if (index != newOrder)
                                WorkingPipeline.ResequenceStage(stage, newOrder);
                        }

                        SaveWorkingPipelineAndClose();
                    }
                ),
                new CloseModalButtonLink()
            )
        );

    }
}
