/*
 * Builds a status box for an application's issue tracker projects. The outer control decides
 * whether any project is due for a sync, meaning it was never synced or was last synced at least
 * four minutes ago. When a sync is due, the Inner box is wrapped in an AJAX renderer so issues are
 * pulled while a loading message shows, and a client script can optionally re-render another
 * element afterwards. Inner does its work in InitializeAsync: it pulls issues per project and
 * release, or only reads stored errors, and then shows a success or warning message.
 */
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.IssueTracking;
using Privobex.Diagnostics;
using Privobex.Extensibility.IssueTrackers;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Connections.IssueTracker;

internal sealed class IssueTrackerSyncedInfoBlock : SimplePageControl
{
    public IssueTrackerSyncedInfoBlock(ApplicationId applicationId, int? releaseId = null, IList<Privobex.BuildMaster.Data.Tables.SecureResources> issueProjectInfos = null, Element elementToPartialRender = null)
    {
        // When the caller passes no list, it loads every resource of the application and keeps
        // only the issue tracker projects.
        issueProjectInfos ??= DB.SecureResources_GetSecureResources(applicationId).Where(ri => ri.Resource is IssueTrackerProject).ToList();

        var syncIssues =
            issueProjectInfos
            .Select(r => (IssueTrackerProject)r.Resource)
            .Where(p => !p.LastSync.HasValue || (DateTime.UtcNow - p.LastSync.Value).TotalMinutes >= 4)
            .Any();

        // Inner is always created; with syncIssues false it only reports errors already stored on
        // the projects.
        var ctlStatus = (Element)new Inner(applicationId, syncIssues, releaseId, issueProjectInfos);
        if (syncIssues)
        {
            ctlStatus = new AjaxContentRenderer(ctlStatus)
            {
                LoadingContent = InfoBox.Info(new P("Pulling issues..."))
            };

            if (elementToPartialRender != null)
            {
                // An ID is forced on the target element so the script below can name it.
                elementToPartialRender.IsIdRequired = true;
                this.Controls.Add(new RenderClientScriptDelegator(
                    (w) =>
                    {
                        // The registered callback partially renders the target element when the
                        // ids just rendered include this status control's ID.
                        w.Write("AhWeb.RegisterPartialRenderCallback(function (ids) { for (var i=0;i<ids.length;i++)");
                        w.Write($"  if (ids[i] == '{ctlStatus.ID}') AhWeb.PartialRender('{elementToPartialRender.ID}');");
                        w.Write("});");
                    }));
            }
        }

        this.Controls.Add(ctlStatus);
    }

    internal sealed class Inner : InfoBox
    {
        private readonly Func<Task> onInitializeAsync;

        /// <summary>
        /// Runs the closure built in the constructor, which keeps the constructor's arguments for
        /// use at initialization.
        /// </summary>
        protected override Task InitializeAsync() => this.onInitializeAsync();

        public Inner(ApplicationId applicationId, bool syncIssues, int? releaseId, IList<Privobex.BuildMaster.Data.Tables.SecureResources> issueProjectInfos)
        {
            this.onInitializeAsync = async () =>
            {
                var releaseIds = new List<int>();
                // It pulls for the given release only, or else for every active release of the
                // application.
                if (!releaseId.HasValue)
                {
                    releaseIds = DB.Releases_GetReleasesSlim((int?)applicationId, "Active", null).Select(r => r.Release_Id).ToList();
                }
                else
                {
                    releaseIds = [releaseId.Value];
                }

                var errordProjects = new List<IssueTrackerProject>();
                // Falls back to loading the projects itself when constructed with a null list.
                foreach (var projectInfo in issueProjectInfos ?? DB.SecureResources_GetSecureResources(applicationId).Where(ri => ri.Resource is IssueTrackerProject))
                {
                    var project = (IssueTrackerProject)projectInfo.Resource;
                    var service = IssuesUtil.GetService(project);
                    if (syncIssues)
                    {
                        try
                        {
                            int count = 0;
                            foreach (var rId in releaseIds)
                            {
                                // Counts are summed over all target releases. The context uses the
                                // resource's own application ID when it has one, otherwise the
                                // page's application.
                                count += await IssuesUtil.PullIssuesAsync(projectInfo, new SimpleBuildMasterContext(applicationId: projectInfo.Application_Id ?? (int?)applicationId, releaseId: (int?)rId));
                            }

                            // A success line is added only when no error is stored and at least
                            // one issue arrived; with no error and zero issues, nothing is added.
                            if (project.LastSyncError == null && count > 0)
                            {
                                this.BoxType = InfoBoxType.OK;
                                this.Controls.Add(service.ProjectDisplayName + " Issues for ", new Element("code", projectInfo.SecureResource_Name), " have been successfully pulled.");
                            }
                            else if (project.LastSyncError != null)
                            {
                                errordProjects.Add(project);
                            }
                        }
                        catch
                        {
                            // An exception also counts the project as errored; its message comes
                            // from the project's LastSyncError, not from the exception.
                            errordProjects.Add(project);
                        }
                    }
                    else
                    {
                        if (project.LastSyncError != null)
                            errordProjects.Add(project);
                    }
                }

                if (errordProjects.Count > 0)
                {
                    // Warning replaces any OK type set earlier in the loop, and the box lists each
                    // errored project and offers a manual pull link.
                    this.BoxType = InfoBoxType.Warning;
                    this.Controls.Add(
                        errordProjects.Select(p => new P("Error pulling issues on " + p.ProjectName + ": " + p.LastSyncError)),
                        new ActionButtonContainer(AhControls.ToModalLink(new ButtonLink(PullIssuesPage.BuildUrl(applicationId), "Manually Pull"), refreshOnClose: true)
                        )
                    );
                }
                else
                {
                    this.Visible = false;
                }
                // The base initialization runs last, after this box's type, children and
                // visibility are decided.
                await base.InitializeAsync();
            };
        }
    }
}
