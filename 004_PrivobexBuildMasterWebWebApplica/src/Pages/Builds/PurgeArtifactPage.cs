/*
 * Confirms and performs the purge of one named artifact of a build, both identified by query
 * string arguments, in a modal page. The application-level permission check resolves the build's
 * application from the database. The purge button loads the artifact, deletes it if found, and
 * closes the modal toward the build overview page.
 */
using System.Linq;
using Privobex.BuildMaster.Artifacts;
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
    [Privobex.Web.PageFree.CanonicalUrl("/builds/purge-artifact")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Builds_ManageBuild)]
    internal sealed class PurgeArtifactPage : BuildMasterSimplePage, ISecuredByApplication
    {
        [QueryStringArgument]
        public int BuildId { get; set; }
        [QueryStringArgument]
        public string ArtifactName { get; set; }

        /// <summary>
        /// Looks the build up again on every access to get the Application_Id for the
        /// per-application permission check.
        /// </summary>
        ApplicationId ISecuredByApplication.ApplicationId => (ApplicationId)DB.Builds_GetBuildById(this.BuildId).Application_Id;

        /// <summary>
        /// Argument names come from nameof, so they match the properties bound by
        /// QueryStringArgument.
        /// </summary>
        public static string BuildUrl(int buildId, string artifactName)
        {
            return BuildUrl<PurgeArtifactPage>(
                Arg(nameof(BuildId), buildId),
                Arg(nameof(ArtifactName), artifactName)
            );
        }

        protected override void CreateChildControls()
        {
            var build = DB.Builds_GetBuildById(this.BuildId);
            // The build loaded here is also captured by the click handler below for the return
            // URL.
            this.Title = $"Purge {build.Application_Name} {build.Release_Name} Build {build.Build_Number} Artifact {this.ArtifactName}";

            var purgeButton = new PostBackButtonLink { InnerText = "Purge Artifact", Class = "button solid red" };
            purgeButton.ClickAsync = async () =>
            {
                // A missing artifact is not treated as an error; the modal closes to the build
                // overview either way.
                var artifact = await Artifact.GetArtifactAsync(this.BuildId, this.ArtifactName);
                if (artifact != null)
                    await artifact.DeleteAsync();

                this.CloseModalWindow(BuildOverviewPage.BuildUrl(build));
            };

            this.MainContent.Add(
                InfoBox.Warning(
                    new P("Purging this artifact will remove it from the BuildMaster database and from the file system.")
                ),
                new ActionButtonContainer(
                    purgeButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
