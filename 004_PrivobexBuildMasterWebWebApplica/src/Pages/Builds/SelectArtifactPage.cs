/*
 * Modal page for choosing how to attach an artifact to a build: upload a zip, attach a package, or
 * attach a container. It loads the build lazily from the BuildId query argument and uses the
 * build's application for application-scoped security. The artifact storage mode comes from the
 * application's configuration, with the global setting as fallback. When that mode is Disabled, a
 * warning is shown and the upload choice is hidden, but the package and container choices stay
 * available.
 */
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Builds;
using Privobex.BuildMaster.WebApplication.Pages.Builds;
using Privobex.Documentation;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds;

[ModalPage]
[CanonicalUrl("/builds/select-artifact")]
[PageTitle("Select Artifact Type")]
[SecuredTaskRequired(BuildMasterSecuredTask.Builds_ManageBuild)]
internal sealed class SelectArtifactPage : BuildMasterSimplePage, ISecuredByApplication
{
    /// <summary>
    /// The query is deferred until first use, so BuildId has been bound from the query string
    /// before it is read.
    /// </summary>
    private readonly Lazy<Builds_Extended?> build;

    public static string BuildUrl(int buildId) => HttpArgumentProvider.BuildUrl<SelectArtifactPage>(Arg(nameof(BuildId), buildId));

    [QueryStringArgument]
    public int BuildId { get; set; }

    ApplicationId ISecuredByApplication.ApplicationId => (ApplicationId)this.build.Value?.Application_Id;

    public SelectArtifactPage()
    {
        this.build = new(() => DB.Builds_GetBuildById(this.BuildId));
    }

    protected override void CreateChildControls()
    {
        // The null-forgiving operator assumes the build exists. If TryCreate returns null, a
        // default configuration is used so the storage mode can still be read.
        var applicationConfig = ApplicationConfiguration.TryCreate((ApplicationId)this.build.Value!.Application_Id) ?? new ApplicationConfiguration();

        // A null mode on the application means it inherits the global artifact mode.
        var storageMode = applicationConfig.ArtifactStorageMode ?? BuildMasterConfig.Artifacts.Mode;

        if (storageMode == ArtifactStorageMode.Disabled)
        {
            this.MainContent.Add(InfoBox.Warning("Artifacts have been disabled, so you can't upload an artifact."));
        }

        this.MainContent.Add(
            new PickList(
                new PickListItem(UploadArtifactPage.BuildUrl(this.BuildId), "Upload Artifact", "Upload a build artifact as a zip file.") { Visible = storageMode != ArtifactStorageMode.Disabled },
                new PickListItem(AddPackagePage.BuildUrl(this.BuildId), "Attach Package", "Associates a package from an external package source to this build."),
                new PickListItem(AddContainerPage.BuildUrl(this.BuildId), "Attach Container", "Associates a container from an external package source to this build.")
            ),
            new ActionButtonContainer(
                new CloseModalButtonLink()
            )
        );
    }
}
