/*
 * Confirms and performs the purge of a build's historical data in a modal page, with the build
 * identified by a BuildId query argument. The build is loaded when controls are created and
 * captured by the click handler. The handler purges through the database and closes the modal
 * toward the application overview, or toward the general overview when the build has no
 * application.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds
{
    [Privobex.Web.PageFree.ModalPage]
    [Privobex.Web.PageFree.CanonicalUrl("/builds/purge")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Builds_ManageBuild)]
    internal sealed class PurgeBuildPage : BuildMasterSimplePage, ISecuredByApplication
    {
        [QueryStringArgument]
        public int BuildId { get; set; }

        /// <summary>
        /// Looks the build up again on every access to get the Application_Id for the
        /// per-application permission check.
        /// </summary>
        ApplicationId ISecuredByApplication.ApplicationId => (ApplicationId)DB.Builds_GetBuildById(this.BuildId).Application_Id;

        public static string BuildUrl(int buildId)
        {
            return BuildUrl<PurgeBuildPage>(
                Arg(nameof(BuildId), buildId)
            );
        }

        protected override void CreateChildControls()
        {
            var build = DB.Builds_GetBuildById(this.BuildId);
            this.Title = $"Purge Build {build.Build_Number}";

            var purgeButton = new PostBackButtonLink { InnerText = "Purge Build", Class = "button solid red" };
            // Purges by the captured record's Build_Id and then picks the return page. A null
            // Application_Id sends the user to BuildMasterOverviewPage instead.
            purgeButton.Click = () =>
            {
                DB.Builds_PurgeBuildData(build.Build_Id);
                if (build.Application_Id != null)
                    this.CloseModalWindow(ApplicationOverviewPage.BuildUrl(build.Application_Id));
                else
                    this.CloseModalWindow(BuildMasterOverviewPage.BuildUrl());
            };

            this.MainContent.Add(
                InfoBox.Warning(
                    new P("Purging this build will remove all historical data for this build. This cannot be undone.")
                ),
                new ActionButtonContainer(
                    purgeButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
