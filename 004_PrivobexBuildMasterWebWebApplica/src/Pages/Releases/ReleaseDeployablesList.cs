/*
 * Shows the deployables of one release through a Knockout client view. On the server, the div only
 * passes settings to the client: ids, the manage flag, the return URL, and the Ajax URL for
 * GetReleaseDeployables. The client calls that static method. It checks view rights for the
 * application and returns sorted rows, plus a link to EditReleaseDeployablesPage when editing is
 * allowed.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Documentation;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Handlers;
using S = Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases
{
    internal sealed class ReleaseDeployablesList : S.Div
    {
        public ReleaseDeployablesList()
        {
            this.IsIdRequired = false;
        }

        public int ApplicationId { get; set; }
        public string ReleaseNumber { get; set; }
        /// <summary>
        /// Only this element's ID reaches the client, as releaseNumberControlId; when it is null,
        /// null is sent.
        /// </summary>
        public Element ReleaseNumberControl { get; set; }
        public bool ShowManageLink { get; set; }
        public string ReturnUrl { get; set; }

        protected override async Task InitializeAsync()
        {
            // The base initialization runs first, and the Knockout container is added to Controls
            // after it.
            await base.InitializeAsync();

            this.Controls.Add(
                new KnockoutContainer(this.GetType())
                {
                    GetInputArguments = c => new
                    {
                        getDataUrl = Ajax.GetUrl(new System.Func<int, string, string, object>(GetReleaseDeployables)),
                        applicationId = this.ApplicationId,
                        releaseNumber = this.ReleaseNumber,
                        releaseNumberControlId = this.ReleaseNumberControl != null ? this.ReleaseNumberControl.ID : null,
                        canManage = this.ShowManageLink,
                        returnUrl = this.ReturnUrl
                    }
                }
            );
        }

        /// <summary>
        /// Ajax endpoint for the list; returns the sorted rows plus an edit link when the release
        /// exists and the user may manage releases.
        /// </summary>
        [AjaxMethod]
        private static object GetReleaseDeployables(int applicationId, string releaseNumber, string returnUrl = null)
        {
            // The release is loaded before the privilege check. A missing release only makes
            // manageUrl null; matching rows are still listed.
            var release = DB.Releases_GetReleaseSlim(applicationId, releaseNumber);

            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Applications_ViewApplication, applicationId: applicationId);

            return new
            {
                manageUrl = release != null && WebUserContext.CanPerformTask(BuildMasterSecuredTask.Releases_ManageRelease, applicationId: applicationId) ? EditReleaseDeployablesPage.BuildUrl(release.Release_Id, returnUrl) : null,
                deployables = DB.Releases_GetReleaseDeployables(applicationId).Where(d => string.Equals(d.Release_Number, releaseNumber, System.StringComparison.OrdinalIgnoreCase)).OrderBy(d => d.Deployable_Name).ThenBy(d => d.Referenced_Application_Name).Select(d => new
                {
                    deployableName = d.Deployable_Name,
                    inclusionMode = d.InclusionType_Code,
                    applicationName = d.Referenced_Application_Name,
                    releaseName = d.Referenced_Release_Name
                })
            };
        }
    }
}
