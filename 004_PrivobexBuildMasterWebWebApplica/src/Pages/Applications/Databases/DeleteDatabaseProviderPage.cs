/*
 * A modal confirmation page for deleting one database connection, chosen by the ProviderId query
 * argument. CreateChildControls loads the connection and fails if it is missing. It then checks
 * the manage privilege for the connection's application and environment, and shows a warning with
 * a delete button and a close button. The delete button posts back, deletes the connection and
 * closes the modal.
 */
using System;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Databases
{
    [ModalPage]
    [CanonicalUrl("/databases/delete-provider")]
    [SecuredTaskRequired(BuildMasterSecuredTask.DatabaseChangeScripts_ManageChangeScripts)]
    internal sealed class DeleteDatabaseProviderPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public int ProviderId { get; set; }

        public static string BuildUrl(int providerId)
        {
            // Only ProviderId goes into the URL; the application and environment are read from the
            // stored connection.
            return HttpArgumentProvider.BuildUrl<DeleteDatabaseProviderPage>(Arg(nameof(ProviderId), providerId));
        }

        protected override void CreateChildControls()
        {
            var provider = DB.DatabaseConnections_GetConnection(this.ProviderId);
            if (provider == null)
            {
                throw new ArgumentException("Invalid connection ID.");
            }

            // The first check is scoped to the application alone; the second also includes the
            // connection's environment, so both scopes must allow the task.
            UserContext.Current.ValidatePrivileges(BuildMasterSecuredTask.DatabaseChangeScripts_ManageChangeScripts, applicationId: provider.Application_Id);
            UserContext.Current.ValidatePrivileges(BuildMasterSecuredTask.DatabaseChangeScripts_ManageChangeScripts, applicationId: provider.Application_Id, environmentId: provider.Environment_Id);

            this.Title = "Delete " + provider.DatabaseConnection_Name;

            // The lambda runs only on post-back after the user clicks, and it deletes by the same
            // ProviderId the page was opened with.
            var deleteButton = new PostBackButtonLink("Delete Database Connection", () =>
            {
                DB.DatabaseConnections_DeleteConnection(this.ProviderId);
                this.CloseModalWindow(false);
            });
            // The first three strings form one sentence and the fourth starts a new line with the
            // confirmation question.
            this.MainContent.Add(
                new InfoBox
                {
                    PrimaryContent = {
                        "Deleting a database from BuildMaster will remove the execution history ",
                        "stored within BuildMaster, but it will not delete the execution history ",
                        "stored within the database itself.",

                        "\nAre you sure you want to delete this database? This cannot be undone."
                    }
                },
                new ActionButtonContainer(
                    deleteButton,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Privileges for this page are checked in CreateChildControls once the connection's
        /// application and environment are known.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
