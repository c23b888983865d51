/*
 * Shows a confirmation modal for deleting a CI project stored as a secure resource. The resource
 * is loaded from the query-string ID, and the user must be allowed to manage connections for that
 * resource's application. Confirming deletes the resource and closes the modal.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility.CIServers;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Connections.CI
{
    [ModalPage]
    [PageTitle("Delete CI Project")]
    [CanonicalUrl("/connections/ci/delete-project")]
    internal sealed class DeleteCIProjectPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public int SecureResourcelId { get; set; }

        public static string BuildUrl(int secureResourcelId)
        {
            return BuildUrlBase<DeleteCIProjectPage>(
                Arg(nameof(SecureResourcelId), secureResourcelId)
            );
        }

        protected override void CreateChildControls()
        {
            var resource = DB.SecureResources_GetSecureResource(this.SecureResourcelId);
            // The privilege check is made here rather than by the page's validator, because it
            // needs the application ID of the loaded resource.
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Connections_ManageConnections, applicationId: resource.Application_Id);

            this.MainContent.Add(
                InfoBox.Error(
                    new P($"Are you sure you want to delete the {resource.SecureResource_Name} project?"),
                    new P("This may cause build or deployment errors in this application.")
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink("Delete CI Project", async () =>
                    {
                        // The resource is deleted before the modal closes, so closing happens only
                        // after the delete call has finished.
                        await DB.SecureResources_DeleteSecureResourceAsync(resource.SecureResource_Id);
                        this.CloseModalWindow();
                    }),
                    new CloseModalButtonLink()
                )
            );

            // Child controls are added to MainContent before the base implementation runs.
            base.CreateChildControls();
        }

        /// <summary>
        /// Left empty on purpose: the real check runs in CreateChildControls once the resource's
        /// application is known.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
