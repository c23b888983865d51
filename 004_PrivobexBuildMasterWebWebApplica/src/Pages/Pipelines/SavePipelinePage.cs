/*
 * Commits the edited working copy of a pipeline to its raft item. With no working copy, it
 * redirects to the JSON page. With no changes, it redirects to the overview. Otherwise the copy is
 * validated. New pipelines with no errors or warnings are committed at once. Existing pipelines,
 * and any with problems, get a review page with the validation messages and a diff of stored
 * against working JSON. CommitChanges writes the item, deletes the working file, clears the
 * pipeline cache and redirects to the overview.
 */
using System.Linq;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;

[CanonicalUrl("/pipelines/save")]
[SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ManagePipeline)]
internal sealed class SavePipelinePage : PipelineEditorPage
{
    public static string BuildUrl(RaftItemId pipelineId, ApplicationId context)
    {
        return BuildUrlBase<SavePipelinePage>(context, Arg("PipelineId", pipelineId));
    }

    protected override void CreateChildControls()
    {
        var pipeline = this.WorkingPipeline;
        if (pipeline == null)
        {
            // With no working copy to save, the JSON page is shown instead.
            this.Context.Response.Redirect(PipelineJsonPage.BuildUrl(this.PipelineId, this.ApplicationId));
            return;
        }

        if (!this.WorkingPipelineChanged)
        {
            // nothing to do
            this.Context.Response.Redirect(PipelineOverviewPage.BuildUrl(this.PipelineId, this.ApplicationId));
            return;
        }

        // Validation uses the pipeline id, so results can depend on which pipeline is being saved.
        var validationResults = this.WorkingPipeline.ValidatePipeline(this.PipelineId);

        // Existing pipelines always get the review page so the diff can be seen before
        // overwriting; a new pipeline with a clean validation result skips it.
        if (this.RaftPipelineInfo.Exists || validationResults.Errors.Any() || validationResults.Warnings.Any())
        {
            this.Title = $"{pipeline.Name} Pipeline";

            this.MainContent.Add(
                CreatePageBanner(this.ApplicationId, this.Title),

                new ContentContainer(
                    new InfoBox(InfoBoxType.Warning,
                        new SimpleHtml.H2($"There are unsaved changes to the {pipeline.Name} pipeline."),
                        new SimpleHtml.P("A pipeline may be created with warnings, but it will likely cause problems and unexpected behaviors.") { Visible = validationResults.Warnings.Any() },
                        new ActionButtonContainer(
                            new ButtonLink
                            {
                                InnerText = "Continue Editing",
                                Class = "button solid grey",
                                Href = PipelineOverviewPage.BuildUrl(this.PipelineId, this.ApplicationId)
                            },
                            new PostBackButtonLink("Commit Changes" + (validationResults.Warnings.Any() ? " Anyways" : ""), this.CommitChanges)
                        )
                    )
                    {
                        // The commit box shows only when there are no errors, so errors leave only
                        // the Fix Errors link. With warnings, the button reads "Commit Changes
                        // Anyways".
                        Visible = !validationResults.Errors.Any()
                    },
                    new InfoBox(InfoBoxType.Error,
                        new SimpleHtml.H2($"Cannot save pipeline {pipeline.Name} due to errors."),
                        new SimpleHtml.Ul(validationResults.Errors.Select(e => new SimpleHtml.Li(e))),
                        new ActionButtonContainer(
                            new ButtonLink
                            {
                                InnerText = "Fix Errors",
                                Class = "button solid grey",
                                Href = PipelineOverviewPage.BuildUrl(this.PipelineId, this.ApplicationId)
                            }
                        )
                    )
                    {
                        // Lists each validation error and links back to the overview to fix them.
                        Visible = validationResults.Errors.Any()
                    },
                    new TitledContainer(
                        "Warnings",
                        new SimpleHtml.Ul(validationResults.Warnings.Select(e => new SimpleHtml.Li(e)))
                    )
                    {
                        // Warnings are listed separately, alongside the commit box.
                        Visible = validationResults.Warnings.Any()
                    },
                    GetDifferences()
                )
            );
        }
        else
        {
            this.CommitChanges();
        }
    }

    /// <summary>
    /// Returns an empty literal for a new pipeline, since there is no stored version to compare.
    /// Otherwise it shows the stored and working JSON side by side in a diff editor.
    /// </summary>
    private ISimpleControl GetDifferences()
    {
        if (!this.RaftPipelineInfo.Exists)
            return new LiteralHtml();

        var originalContent = this.RaftPipelineInfo.Pipeline.ToJson();
        var modifiedContent = this.WorkingPipeline.ToJson();

        return new TitledContainer(
            "Review Unsaved Changes",
            new SimpleHtml.Div(new Controls.MonacoDiffEditor(originalContent, modifiedContent)
            {
                DarkMode = this.IsDarkModeEnabled,
                FileName = "Pipeline.json"
            })
        );
    }

    /// <summary>
    /// Runs from the confirmation button or directly from CreateChildControls. The working file is
    /// deleted after the write so later edits start from the committed item.
    /// </summary>
    private void CommitChanges()
    {
        RaftItems.WriteItem(this.PipelineId, this.WorkingPipeline.ToJson());

        DeleteWorkingFile(this.PipelineId.ToString());

        PipelineCache.InvalidateAll();

        this.Context.Response.Redirect(PipelineOverviewPage.BuildUrl(this.PipelineId, this.ApplicationId));
    }
}
