/*
 * Builds an upload dialog that sends files to a raft through the FineUploader control, which posts
 * to "/handlers/fine-uploader". The raft comes from the RaftId query argument, held in a hidden
 * input, when that id is valid; otherwise it comes from a drop-down of rafts. The uploader is told
 * which of the two controls to read. It also reads the subdirectory text box and receives the
 * optional application id.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts;

[CanonicalUrl("/scripts/upload-scripts")]
[ModalPage(MinimumHeight = 550, MinimumWidth = 700)]
[PageTitle("Upload Script Assets")]
[SecuredTaskRequired(BuildMasterSecuredTask.Scripts_ManageScripts)]
internal sealed class UploadScriptsPage : BuildMasterSimplePage
{
    [QueryStringArgument(IsOptional = true)]
    public string? Path { get; set; }

    [IdQueryStringArgument(IsOptional = true)]
    public RaftId RaftId { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public int? ApplicationId { get; set; }

    public static string BuildUrl(string path, RaftId raftId, int? applicationId = null)
    {
        return HttpArgumentProvider.BuildUrl<UploadScriptsPage>(
            Arg(nameof(Path), path),
            Arg(nameof(RaftId), raftId),
            Arg(nameof(ApplicationId), applicationId)
        );
    }

    protected override void CreateChildControls()
    {
        var rafts = DB.Rafts_GetRafts();

        var ddlRafts = new Select(
            from r in rafts
            select new Option(r.Raft_Name, r.Raft_Id.ToString(), r.Raft_Id == this.RaftId.Id)
        )
        {
            ID = "ddlRafts"
        };

        var txtSubpath = new AhTextInput
        {
            Value = this.Path,
            ID = "txtSubdirectory"
        };

        // Holds the given raft id and is visible only when that id is valid; otherwise its value
        // is empty.
        var txtHiddenRaftId = new AhHiddenInput
        {
            ID = "txtHiddenRaftId",
            Value = this.RaftId.Valid ? this.RaftId.Id.ToString() : string.Empty,
            Visible = this.RaftId.Valid
        };

        // IsIdRequired makes the button carry its ID, which the uploader uses as UploadButtonId.
        var uploadScripts = new ButtonLink("#", "Upload")
        {
            Color = ButtonColor.Blue,
            Solid = true,
            IsIdRequired = true,
            ID = "uploadFiles"
        }
        .AddClass("show-when-busy");

        var fineUploader = new FineUploader
        {
            Endpoint = "/handlers/fine-uploader",
            UploadButtonId = uploadScripts.ID!,
            PathControlId = txtSubpath.ID!,
            RaftControlId = this.RaftId.Valid ? txtHiddenRaftId.ID! : ddlRafts.ID!,
            ApplicationId = this.ApplicationId
        };

        this.MainContent.Add(
            txtHiddenRaftId,
            new SlimFormField("Raft:", ddlRafts) { Visible = !this.RaftId.Valid && rafts.Count > 1 },
            new SlimFormField("Subdirectory:", txtSubpath) { Style = "margin-bottom: 10px;" },
            fineUploader,
            new ActionButtonContainer(uploadScripts, new CloseModalButtonLink { ID = "btn-close-dialog", TriggerRefresh = true })
        );
    }
}
