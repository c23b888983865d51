/*
 * Shows a modal page that lets a user with build-management rights upload a .zip file as an
 * artifact of the build named in the query string. The build row is fetched at most once and
 * serves both the application-scoped security check and the artifact's context. Clicking upload
 * checks the file name, creates a locked artifact sized to the upload, copies the file into it and
 * closes the modal. Any check or upload failure instead shows an error box and leaves the modal
 * open.
 */
using System.ComponentModel.DataAnnotations;
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Builds;

[ModalPage]
[CanonicalUrl("/builds/upload-build-artifact")]
[PageTitle("Upload Artifacts File")]
[SecuredTaskRequired(BuildMasterSecuredTask.Builds_ManageBuild)]
internal sealed class UploadArtifactPage : BuildMasterSimplePage, ISecuredByApplicationShim
{
    private readonly Lazy<Builds_Extended> getBuild;

    public UploadArtifactPage()
    {
        // Lazy defers the query until BuildId has been bound from the query string, which happens
        // after construction, so the lookup sees the real id rather than 0.
        this.getBuild = new Lazy<Builds_Extended>(() => DB.Builds_GetBuildById(this.BuildId));
    }

    /// <summary>
    /// Yields null when no build row matched, through the null-conditional access.
    /// </summary>
    int? ISecuredByApplicationShim.ApplicationId => this.getBuild.Value?.Application_Id;

    [QueryStringArgument]
    public int BuildId { get; set; }

    public static string BuildUrl(int buildId) => HttpArgumentProvider.BuildUrl<UploadArtifactPage>(SimplePageBase.Arg(nameof(BuildId), buildId));

    protected override void CreateChildControls()
    {
        var build = this.getBuild.Value;
        
        var txtName = new AhTextInput { Required = true };
        var ctlArtifact = new AhFileUpload();
        var b = new PostBackButtonLink { InnerText = "Upload Artifact" };
        var ctlError = new InfoBox { BoxType = InfoBoxType.Error, Visible = false };

        b.ClickAsync = async () =>
        {
            // An empty file name means nothing was posted; it is tested before the extension
            // check.
            if (string.IsNullOrEmpty(ctlArtifact.FileName))
            {
                ctlError.Controls.Add(new P("No file was uploaded."));
                ctlError.Visible = true;
                return;
            }
            // The test uses only the file name, ignoring case, so "a.ZIP" passes as well as
            // "a.zip".
            if (!ctlArtifact.FileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                ctlError.Controls.Add(new P("File is not a zip archive."));
                ctlError.Visible = true;
                return;
            }

            try
            {
                // The declared size is the uploaded byte count, and the using declaration disposes
                // the stream at the end of the try block, after the copy has finished.
                using var stream = await Artifact.CreateArtifactAsync(
                    new SimpleBuildMasterContext(
                        applicationId: build.Application_Id,
                        releaseId: build.Release_Id,
                        buildId: build.Build_Id
                    ),
                    txtName.Value.Trim(),
                    ctlArtifact.UploadedFile.Length,
                    isLocked: true
                );
                await ctlArtifact.UploadedFile.CopyToAsync(stream);
            }
            catch (Exception ex)
            {
                // The exception text is shown to the user, and the return keeps the modal open so
                // they can try again.
                ctlError.Controls.Add(new P("There was an error uploading the file: " + ex.Message));
                ctlError.Visible = true;
                return;
            }

            // Reached only when both creating the artifact and copying the file succeeded.
            this.CloseModalWindow();
        };


        // The error box sits above the form fields, so messages appear above the inputs they refer
        // to.
        this.MainContent.AddRange(
            InfoBox.Info(
                "Build artifacts should be created during build or import, but you can manually upload an artifacts file if needed. " +
                "The file you upload must be a .zip file, and will be directly added to the build. " +
                "See our ", PrivobexDocsLink.Artifacts("BuildMaster-hosted Artifacts Documentation"), " to learn more "),
            ctlError,
            new SlimFormField("Artifact name:", txtName),
            new SlimFormField("Zip file:", ctlArtifact),
            new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(SelectArtifactPage.BuildUrl(this.BuildId), "Attach Package/Container") { Color = ButtonColor.CausesUpdate, Hollow = true}
                    ),
                    b,
                    new CloseModalButtonLink()
                )
        );
    }
}
