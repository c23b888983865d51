/*
 * Lets a user choose which servers belong to an environment, in a modal opened for EnvironmentId.
 * On creation it loads the environment, stops with an error if none is found, and seeds a
 * multi-server selector with the environment's current servers. Saving writes the selected ids
 * back as a CSV, clears the web user cache and closes the modal.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers
{
    [ModalPage]
    [SecuredTaskRequired(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure)]
    [CanonicalUrl("/administration/environments/environment-servers")]
    [AlternateUrl("/administration/environments/environmentservers", CopyQueryString = true, RedirectType = RedirectType.MovedPermanently)]
    internal sealed class EnvironmentServersPage : BuildMasterSimplePage
    {
        [QueryStringArgument]
        public int EnvironmentId { get; set; }
        
        public static string BuildUrl(int environmentId) =>
            HttpArgumentProvider.BuildUrl<EnvironmentServersPage>(
                Arg(nameof(EnvironmentId), environmentId));

        protected override void CreateChildControls()
        {
            var allServers = DB.Servers_GetServers(isEnabled: YNIndicator.Yes);
            var environment = DB.Environments_GetEnvironment(this.EnvironmentId);
            var environmentEx = environment.Environments_Extended.FirstOrDefault();
            // The extended row supplies the title. An unknown id gives an empty set and this
            // exception.
            if (environmentEx == null) throw new InvalidOperationException("Specified environment was not found.");

            this.Title = "Edit Servers in " + environmentEx.Environment_Name;

            var txtServersInEnvironment = new MultipleServerSelector(environment.Servers, true);

            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save",
                Click = () =>
                {
                    var serverIdsCsv = txtServersInEnvironment.SelectedServerIdsCsv;
                    // Only the server list and the id are given; the other arguments are null.
                    DB.Environments_CreateOrUpdateEnvironment(null, serverIdsCsv, null, null, this.EnvironmentId);

                    // The cache is cleared after the write so that data WebUserContext cached
                    // before the change is not served afterward.
                    WebUserContext.InvalidateCache();
                    this.CloseModalWindow(true);
                }
            };

            this.MainContent.Add(
                new SlimFormField("Servers in environment:", txtServersInEnvironment),
                new ActionButtonContainer([btnSave, new CloseModalButtonLink()])
            );
        }
    }
}
