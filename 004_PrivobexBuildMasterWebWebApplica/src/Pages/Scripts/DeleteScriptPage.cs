/*
 * Shows a modal warning that asks the user to confirm deletion of a raft item, naming it relative
 * to its application and mentioning that pipelines may reference it. Confirming deletes the item,
 * removes any temporary working copy kept under the same id string, and closes the modal so the
 * parent page refreshes.
 */
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts;

[ModalPage]
[CanonicalUrl("/scripts/delete")]
[PageTitle("Delete Script")]
[SecuredTaskRequired(BuildMasterSecuredTask.Scripts_ManageScripts)]
internal sealed class DeleteScriptPage : BuildMasterSimplePage, ISecuredByApplication
{
    public static string BuildUrl(RaftItemId scriptId) => HttpArgumentProvider.BuildUrl<DeleteScriptPage>(Arg("ScriptId", scriptId));


    [RaftItemIdQueryStringArgument]
    public RaftItemId ScriptId { get; set; }

    /// <summary>
    /// Access is checked against the application that owns the script.
    /// </summary>
    ApplicationId ISecuredByApplication.ApplicationId => this.ScriptId.ApplicationId;

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            Privobex.Web.Controls.InfoBox.Warning(
                new Privobex.Web.Controls.SimpleHtml.P(new Privobex.Web.Controls.SimpleHtml.B("Are you sure you want to delete " + this.ScriptId.ToAppRelativeId(this.ScriptId.ApplicationId) + "?")),
                new Privobex.Web.Controls.SimpleHtml.P($"Deleting a {this.ScriptId.ItemType} may affect pipelines and other things that reference it. Are you sure you want to delete this {this.ScriptId.ItemType}?")
            ),
            new Privobex.Web.Controls.Layout.ActionButtonContainer(
                new Privobex.Web.Controls.ButtonLinks.PostBackButtonLink("Delete Script", () =>
                {
                    // The item is deleted first. The working copy is then removed only if one
                    // exists, so a later edit cannot start from text left over from the deleted
                    // item.
                    global::Privobex.BuildMaster.Rafts.RaftItems.DeleteItem(this.ScriptId);
                    if (EditScriptTemporaryFileHelper.GetWorkingScript(this.ScriptId.ToString()) != null)
                    {
                        EditScriptTemporaryFileHelper.DeleteWorkingScript(this.ScriptId.ToString());
                    }
                    this.CloseModalWindow(refreshParent: true);
                }),
                new Privobex.Web.Controls.ButtonLinks.CloseModalButtonLink()
            )
        );
    }
}
