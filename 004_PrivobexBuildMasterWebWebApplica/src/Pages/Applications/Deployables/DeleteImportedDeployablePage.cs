/*
 * Shows a modal that removes an imported deployable's reference from one application without
 * deleting the deployable itself. Both ids come from the query string. The ApplicationId argument
 * drives the security check and the delete call, while the fetched deployable row supplies the
 * names for the title and message.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Deployables
{
    [ModalPage, CanonicalUrl("/deployables/delete-imported"), SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
    internal sealed class DeleteImportedDeployablePage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        [QueryStringArgument]
        public int ApplicationId { get; set; }

        [QueryStringArgument]
        public int DeployableId { get; set; }

        /// <summary>
        /// Security is checked against the application given in the URL, not against the
        /// deployable's own application as the full delete page does.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.ApplicationId;

        public static string BuildUrl(int applicationId, int deployableId) => HttpArgumentProvider.BuildUrl<DeleteImportedDeployablePage>(Arg(nameof(ApplicationId), applicationId), Arg(nameof(DeployableId), deployableId));

        protected override void CreateChildControls()
        {
            // First throws InvalidOperationException if no deployable has this id, so the page
            // fails before anything renders.
            var deployable = DB.Applications_GetDeployable(DeployableId).First();

            this.Title = "Delete " + deployable.Deployable_Name + " Imported Deployable Reference";

            var btnDelete = new PostBackButtonLink(
                "Delete Imported Deployable Reference",
                () =>
                {
                    // The pair of ids identifies the one reference to remove; the deployable id
                    // comes from the row fetched above.
                    DB.Applications_DeleteImportedDeployable(deployable.Deployable_Id, this.ApplicationId);
                    this.CloseModalWindow(true);
                }
            );

            AhControls.Add(
                this.MainContent,
                Privobex.Web.Controls.InfoBox.Info(
                    new P($"This will remove the reference to the {deployable.Deployable_Name} deployable in the {deployable.Application_Name} application.")
                ),
                new ActionButtonContainer(btnDelete, new CloseModalButtonLink())
            );
        }
    }
}
