/*
 * Modal confirmation page that deletes one release template raft item, identified by the query
 * string. If the item does not exist, the modal closes at once. Otherwise it shows a warning
 * naming the template and a red delete button; that button's postback deletes the item and closes
 * the modal.
 */
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ReleaseTemplates
{
    [ModalPage]
    [CanonicalUrl("/release-templates/delete")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Releases_ManageRelease)]
    [PageTitle("Delete Release Template")]
    internal sealed class DeleteReleaseTemplatePage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        [RaftItemIdQueryStringArgument(ItemType = Privobex.Extensibility.RaftRepositories.RaftItemType.ReleaseTemplate)]
        public RaftItemId ReleaseTemplateId { get; set; }

        public static string BuildUrl(RaftItemId releaseTemplateId) => HttpArgumentProvider.BuildUrl<DeleteReleaseTemplatePage>(Arg("ReleaseTemplateId", releaseTemplateId));

        /// <summary>
        /// Rights are checked against the application stored in the template's own raft item id,
        /// not a separate query argument.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.ReleaseTemplateId.ApplicationId;

        protected override void CreateChildControls()
        {
            var releaseTemplate = RaftItems.GetItem(this.ReleaseTemplateId);
            if (!releaseTemplate.Exists)
            {
                // The return skips building the form for an item that is not there.
                this.CloseModalWindow(true);
                return;
            }

            var postBackButtonLink = new PostBackButtonLink(
                "Delete Release Template",
                () =>
                {
                    // Deletes by the id from the query string; the item fetched above is used only
                    // for its name in the warning.
                    RaftItems.DeleteItem(this.ReleaseTemplateId);
                    this.CloseModalWindow(true);
                }
            )
            {
                Class = "button solid red"
            };

            this.MainContent.Add(
                InfoBox.Warning(new P("Are you sure you want to delete the \"", releaseTemplate.Name ,"\" release template? This cannot be undone.")),
                new ActionButtonContainer(postBackButtonLink, new CloseModalButtonLink())
            );
        }
    }
}
