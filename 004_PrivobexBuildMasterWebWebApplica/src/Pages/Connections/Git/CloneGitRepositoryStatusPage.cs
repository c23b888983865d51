/*
 * Shows the progress of cloning a Git connection's local repository in a modal, and polls itself
 * until the clone finishes. CreateChildControls loads the connection by its secure resource ID and
 * checks the manage-connections privilege against the connection's application. It then builds one
 * of three status blocks from GetLocalRepositoryStatus: an error box, a completion block that
 * carries a redirect target, or an in-progress block that carries a refresh interval. A head
 * script reads those data attributes to decide whether to re-render the block again, navigate
 * away, or stop.
 */
#nullable enable

using System;
using System.IO;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ExecutionEngine.Executer;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.ClientResources;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Connections.Git
{
    [PageTitle("Clone Git Repository")]
    [CanonicalUrl("/connections/git/clone/status")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 400)]
    internal sealed class CloneGitRepositoryStatusPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Required; identifies the secure resource that holds the Git connection.
        /// </summary>
        [QueryStringArgument]
        public int SecureResourceId { get; set; }

        /// <summary>
        /// Optional destination after completion; it is used only if IsLocalUrl accepts it,
        /// otherwise the details page is used.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string? RedirectUrl { get; set; }

        public static string BuildUrl(int secureResourceId)
        {
            return BuildUrlBase<CloneGitRepositoryStatusPage>(Arg(nameof(SecureResourceId), secureResourceId));
        }
        public static string BuildUrl(int secureResourceId, string redirectUrl)
        {
            return BuildUrlBase<CloneGitRepositoryStatusPage>(Arg(nameof(SecureResourceId), secureResourceId), Arg(nameof(RedirectUrl), redirectUrl));
        }

        protected override void CreateChildControls()
        {
            var connection = GitConnection.FromSecureResourceId(this.SecureResourceId);
            // Throws if the application is not cached, so the privilege check below always has an
            // application ID to scope to.
            var application = ApplicationCache.GetApplication(connection.ResourceInfo.Application_Id) ?? throw new InvalidOperationException($"Application ID={connection.ResourceInfo.Application_Id} not found");

            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Connections_ManageConnections, null, application.Application_Id, null, null);

            var redirectUrl = RedirectUrl != null && IsLocalUrl(RedirectUrl) ? RedirectUrl : GitRepositoryDetailsPage.BuildUrl(this.SecureResourceId);

            // A repository that is not synced locally has nothing to clone, so the user goes
            // straight to the details page.
            if (!connection.Repository.SyncLocal)
            {
                Context.Response.Redirect(GitRepositoryDetailsPage.BuildUrl(this.SecureResourceId));
                return;
            }

            var (localPath, ex, done) = connection.GetLocalRepositoryStatus();
            localPath = AH.NullIf("(" + localPath + ")", "()");

            Element ctlStatus;
            if (ex != null)
            {
                ctlStatus = new InfoBox(InfoBoxType.Error, "Unable to clone repository: " + ex.Message);
            }
            else if (done)
            {
                // The data-ahredirect attribute is what the head script navigates to once this
                // block is rendered.
                ctlStatus = new InfoBlock("Repository clone complete")
                {
                    Solid = false,
                    BlockType = InfoBlockType.Success
,
                    Attributes =
                    {
                        ["data-ahredirect"] = redirectUrl
                    }
                };
            }
            else
            {
                // The 1000 ms interval keeps the script re-rendering this block until the status
                // changes.
                ctlStatus = new InfoBlock("Cloning local repository " + localPath + "...")
                {
                    BlockType = InfoBlockType.Plain1,
                    Solid = false,
                    Attributes =
                    {
                        ["data-ahrefresh-interval"] = "1000"
                    }
                };
            }

            // The script finds the block with getElementById, so the control must emit its ID.
            ctlStatus.IsIdRequired = true;

            this.HeadContent.Add(
                new RenderJQueryDocReadyDelegator(
                    delegate (TextWriter writer)
                    {
                        writer.Write("function refresh() {");
                        // The element is looked up on every cycle, so attributes changed by a
                        // partial render are picked up.
                        writer.Write("var el = document.getElementById('" + ctlStatus.ID + "');");
                        writer.Write("var redirect = el.getAttribute('data-ahredirect');");
                        writer.Write("var interval = parseInt(el.getAttribute('data-ahrefresh-interval'));");
                        writer.Write("if (redirect) window.location = redirect;");
                        // A missing interval attribute gives NaN, and NaN > 0 is false, so the
                        // error block, which has neither attribute, stops polling.
                        writer.Write("else if (interval > 0) setTimeout(function(){ AhWeb.PartialRender(el); refresh(); }, interval);");
                        writer.Write("} ");

                        writer.Write("refresh();");
                    }
                )
            );

            this.MainContent.Add(
                ctlStatus,
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }

        /// <summary>
        /// Left empty; the privilege check happens in CreateChildControls, once the connection's
        /// application is known.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }

        private static bool IsLocalUrl(string url)
        {
            if (url.Length == 0 || url[0] != '/')
                return false;
            foreach (var c in url)
            {
                if (char.IsControl(c))
                    return false;
            }
            return url.Length == 1 || (url[1] != '/' && url[1] != '\\');
        }
    }
}
