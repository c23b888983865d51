/*
 * Renders an upload area that a client-side script drives. The constructor nests a
 * KnockoutContainer and an ID-bearing div, and the container's script calls
 * FineUploaderControl.Init with the endpoint, part size, element IDs and application ID. A lambda
 * gathers those arguments when the page is rendered, so any property value set before rendering is
 * the one sent.
 */
using Privobex.BuildMaster.Web.WebApplication.Resources;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls;

internal sealed class FineUploader : Div
{
    public FineUploader()
    {
        // Requests an ID for the div, because ctlUploadContainer.ID is sent to the script as
        // uploadContainerId.
        var ctlUploadContainer = new Div
        {
            IsIdRequired = true
        };

        var ko = new KnockoutContainer(typeof(FineUploader))
        {
            EntryPoint = "FineUploaderControl.Init",
            GetInputArguments = c => new
            {
                endpoint = this.Endpoint,
                partSize = this.PartSize,
                uploadContainerId = ctlUploadContainer.ID,
                buttonId = this.UploadButtonId,
                pathId = this.PathControlId,
                raftId = this.RaftControlId,
                applicationId = this.ApplicationId
            }
        };

        AhControls.Add(
            this.Controls,
            ko,
            ctlUploadContainer
        );
    }

    public string? Endpoint { get; set; }
    public int? PartSize { get; set; }
    public string? UploadButtonId { get; set; }
    public string? PathControlId { get; set; }
    public string? RaftControlId { get; set; }
    public int? ApplicationId { get; set; }

    protected override IEnumerable<ClientResource> GetClientResources()
    {
        yield return WebResources.fine_uploader.fine_uploader_js;
        
        yield return this.GetSideBySideJavaScriptResource();
        yield return this.GetSideBySideStyleSheetResource();
        // The dark-mode stylesheet is added only for users whose configuration has DarkMode set.
        if (Users.UserConfig.DarkMode) yield return this.GetSideBySideDarkModeStyleSheetResource();
    }
}
