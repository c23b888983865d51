/*
 * A modal confirmation page that deletes a whole pipeline after warning how many active releases
 * still use it. If the pipeline no longer exists, the modal closes at once. Otherwise the page
 * reads the active-release count from the database and uses it to pick which warning paragraph to
 * show. The red button's postback deletes the stored item and the working file named by the
 * pipeline id, invalidates the pipeline cache, and closes the modal toward a pipeline list.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Releases;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;

[CanonicalUrl("/pipelines/delete")]
[ModalPage(MinimumWidth = 600, MinimumHeight = 400)]
[SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ManagePipeline)]
internal sealed class DeletePipelinePage : PipelineEditorPage
{
    public static string BuildUrl(RaftItemId pipelineId) => BuildUrl<DeletePipelinePage>(Arg(nameof(PipelineId), pipelineId));

    protected override void CreateChildControls()
    {
        // A missing pipeline closes the modal before the title, button or release query are built,
        // so nothing below runs against it.
        if (!this.RaftPipelineInfo.Exists)
        {
            this.CloseModalWindow();
            return;
        }

        this.Title = "Delete " + this.RaftPipelineInfo.ToAppRelativeId() + " Pipeline";

        var lkDelete = new PostBackButtonLink("Delete Pipeline", () =>
        {
            RaftItems.DeleteItem(this.PipelineId);
            DeleteWorkingFile(this.PipelineId.ToString());
            // The cache is invalidated only after both deletions, so it is cleared once the item
            // and its working file are gone.
            PipelineCache.InvalidateAll();
            // An application-scoped pipeline returns to its application's pipeline list; a global
            // one passes default for the application id.
            if (this.PipelineId.ApplicationId.IsNotGlobal)
                this.CloseModalWindow(ListPipelinesPage.BuildUrl(this.PipelineId.ApplicationId));
            else
                this.CloseModalWindow(ListPipelinesPage.BuildUrl(default));
        })
        {
            Class = "button solid red"
        };

        // Counts releases in the "Active" state for this application that reference this pipeline
        // by its app-relative id. The link below uses the same three filters, so the number shown
        // matches the list it opens.
        int releaseCount = DB.Releases_GetReleases((int?)this.PipelineId.ApplicationId, "Active", this.PipelineId.ToAppRelativeId(this.PipelineId.ApplicationId)).Count;

        AhControls.Add(
            this.MainContent,
            InfoBox.Warning(
                new SimpleHtml.P("This pipeline is not being used by any active releases.") { Visible = releaseCount == 0 },
                new SimpleHtml.P("This pipeline is used by ", new SimpleHtml.A(ListReleasesPage.BuildUrl(this.PipelineId.ApplicationId, "Active", this.PipelineId.ToAppRelativeId(this.PipelineId.ApplicationId)), $"{releaseCount} active releases") { Target = "_blank" }, ".") { Visible = releaseCount > 0 },
                new SimpleHtml.P("Deleting a pipeline may cause deployment failures for active releases, or rollback problems for deployed releases, are you sure you want to delete the " + this.PipelineId.ItemName + " pipeline?")
            ),
            new ActionButtonContainer(
                lkDelete,
                new CloseModalButtonLink { InnerText = "Cancel" }
           )
        );
    }
}
