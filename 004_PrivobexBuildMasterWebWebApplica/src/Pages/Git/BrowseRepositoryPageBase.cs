/*
 * Renders a Git repository browsing page for one application and leaves the actual content to a
 * subclass. The page first picks one of the application's Git connections. If the cached copy is
 * older than a minute, it starts a sync. It then shows one status or staleness notice and calls
 * AddMainContentControlsAsync only when the repository can be browsed. CreateChildControlsAsync is
 * sealed, so subclasses shape the page only through that method and the Show* flags. The
 * Repository, Branch and Count query values drive the pickers, which go both into a SimpleFilter
 * in the head content and into the banner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.Git;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Git
{
    
    [SecuredTaskRequired(BuildMasterSecuredTask.Connections_ViewConnections)]
    [ApplicationNavigationCategory(Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout.PrimaryApplicationNavigationCategory.Source)]
    internal abstract class BrowseRepositoryPageBase : BuildMasterSimplePage, IApplicationHandler
    {
        /// <summary>
        /// Called only when the selected connection syncs locally and its status is neither an
        /// error nor Unknown. The container passed in already holds the onboarding controls and any
        /// staleness warning, so added content appears below them.
        /// </summary>
        protected abstract Task AddMainContentControlsAsync(ContentContainer mainContent, GitConnection connection);

        protected virtual bool ShowRepositoryPicker => true;
        protected virtual bool ShowBranchPicker => true;
        /// <summary>
        /// Even when a subclass enables this, the count picker is built only while the connection
        /// status is OK.
        /// </summary>
        protected virtual bool ShowCountPicker => false;
        /// <summary>
        /// When false, the staleness warnings are skipped, but subclass content is still added
        /// through the final else branch.
        /// </summary>
        protected virtual bool ShowRepositorySyncInfo => true;

        /// <summary>
        /// Not bound from the query string here. It scopes the connection lookup and every banner
        /// URL.
        /// </summary>
        public Privobex.BuildMaster.ApplicationId ApplicationId { get; set; }

        /// <summary>
        /// Compared against ConnectionName. When absent or unmatched, selection falls back to the
        /// first connection with OK status.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Repository { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string Branch { get; set; }

        /// <summary>
        /// Nullable, so it is null when the query string omits it.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? Count { get; set; }

        /// <summary>
        /// Creates child controls for the page.
        /// </summary>
        protected sealed override async Task CreateChildControlsAsync()
        {
            // Materialized once, because the list is counted, sorted and enumerated again for the
            // repository picker.
            var gitConnections = GitConnection.GetConnections(this.ApplicationId).ToList();
            // With no connections, the page shows only a banner and an error box, with no pickers
            // and no subclass content.
            if (gitConnections.Count == 0)
            {
                AhControls.Add(this.MainContent,
                    new BuildMasterBanner(this.ApplicationId, Title),
                    new ContentContainer(
                        InfoBox.Error(
                            new H2("No Git Repositories"),
                            new P("There are no Git repositories associated with this project. You can add one by navigating to Settings > Connections.")
                        )
                    )
                );

                return;
            }

            // OrderBy on a bool puts false first, so an exact name match wins, then OK status.
            // Example: with Repository "b" and connections a (OK) and b (RemoteError), b is chosen
            // despite its error. Ties keep their original order because OrderBy is stable.
            var connection = gitConnections
                .OrderBy(r => !string.Equals(r.ConnectionName, this.Repository))
                .ThenBy(r => r.AhCache.ConnectionStatus != GitConnectionStatus.OK)
                .First();

            if (connection.AhCache.ConnectionStatus == GitConnectionStatus.OK)
            {
                // A null LastCached makes the difference null, which is coalesced to zero, so it
                // never triggers a sync. Example: cached 90 seconds ago gives 1.5 minutes, which
                // is at least 1, so a sync starts.
                if (((DateTime.UtcNow - connection.AhCache.LastCached) ?? TimeSpan.Zero).TotalMinutes >= 1)
                {
                    try
                    {
                        // Any exception from starting the sync is swallowed, so the page still
                        // renders from the cached state.
                        await connection.BeginSyncAsync(true, this.Context.CancellationToken);
                    }
                    catch
                    {

                    }
                }
            }

            var mainContent = new ContentContainer(new OnboardingUtil(this, this.ApplicationId).CreateOnboardingControls());

            // The checks run in a set order: errors first, then remote-only, then never synced,
            // then normal. The first match wins, and only the last two paths render subclass
            // content.
            if (connection.AhCache.ConnectionStatus == GitConnectionStatus.LocalError ||
                connection.AhCache.ConnectionStatus == GitConnectionStatus.RemoteError)
            {
                mainContent.Controls.Add(
                    InfoBox.Error(
                        new Element("code", connection.ConnectionName), " could not be synced from  " + (connection.Service?.ServiceName ?? "the remote"),
                        new ActionButtonContainer(AhControls.ToModalLink(new ButtonLink(GitRepositoryDetailsPage.BuildUrl(connection.ResourceInfo.SecureResource_Id), "More Details"), true))
                    )
                );
            }
            else if (!connection.Repository.SyncLocal)
            {
                mainContent.Controls.Add(
                    InfoBox.Warning(
                        new Element("code", connection.ConnectionName), " is a remote-only repository, and cannot be browsed unless it's synced from " + (connection.Service?.ServiceName ?? "the remote"),
                        new ActionButtonContainer(AhControls.ToModalLink(new ButtonLink(GitRepositoryDetailsPage.BuildUrl(connection.ResourceInfo.SecureResource_Id), "More Details"), true))
                    )
                );
            }
            else if (connection.AhCache.ConnectionStatus == GitConnectionStatus.Unknown)
            {
                mainContent.Controls.Add(
                    InfoBox.Warning(
                        new Element("code", connection.ConnectionName), " has not yet been synced from " + (connection.Service?.ServiceName ?? "the remote") + ".",
                        new ActionButtonContainer(AhControls.ToModalLink(new ButtonLink(GitRepositoryDetailsPage.BuildUrl(connection.ResourceInfo.SecureResource_Id), "More Details"), true))
                    )
                );
            }
            else if (this.ShowRepositorySyncInfo)
            {
                // More than 10 minutes since caching gives the "may be out of date" notice.
                // Otherwise, the remote's LastUpdated is compared with the cache time. Example:
                // cached 5 minutes ago and the remote updated 3 minutes ago gives a 2-minute gap,
                // which is over 1, so "appears to be out of date" is shown. A null on either side
                // makes the pattern fail, and no notice appears.
                if (((DateTime.UtcNow - connection.AhCache.LastCached) ?? TimeSpan.Zero).TotalMinutes > 10)
                {
                    mainContent.Controls.Add(
                        InfoBox.Warning(
                            new Element("code", connection.ConnectionName), " was ",
                            AhControls.ToModalLink(new A(GitRepositoryDetailsPage.BuildUrl(connection.ResourceInfo.SecureResource_Id), "last synced from " + (connection.Service?.ServiceName ?? "the remote"))), " on " + WUtil.FormatUtcDateTime(connection.AhCache.LastCached, DateTimeFormat.Long) + ", and may be out of date"
                        )
                    );
                }
                else if (connection.RemoteRepositoryInfo?.LastUpdated is { } remoteLastUpdated
                    && (remoteLastUpdated - connection.AhCache.LastCached) is { TotalMinutes: > 1 })
                {
                    mainContent.Controls.Add(
                        InfoBox.Warning(
                            new Element("code", connection.ConnectionName), " was ",
                            AhControls.ToModalLink(new A(GitRepositoryDetailsPage.BuildUrl(connection.ResourceInfo.SecureResource_Id), "last synced from " + (connection.Service?.ServiceName ?? "the remote"))), " on " + WUtil.FormatUtcDateTime(connection.AhCache.LastCached, DateTimeFormat.Long) + ", and appears to be out of date."
                        )
                    );
                }

                // Called after the warnings are added, so any notice appears above the subclass
                // content.
                await AddMainContentControlsAsync(mainContent, connection);
            }
            else
            {
                await AddMainContentControlsAsync(mainContent, connection);
            }

            // The filter wraps the main content, and the pickers added below become its fields.
            var filter = new SimpleFilter(mainContent);
            
            var bannerSections = new List<BannerSection>();
            if (this.ShowRepositoryPicker)
            {
                var repoSelect = new Select(gitConnections.Select(r => new Option(r.ConnectionName, r.ConnectionName))) { SelectedValue = connection.ConnectionName };
                // With a single connection, there is nothing to choose, so no repository picker is
                // shown.
                if (repoSelect.Items.Count > 1)
                {
                    filter.Add("Repository", repoSelect);
                    bannerSections.Add(new BannerSection("Repository:", repoSelect));
                }
            }

            // Branch and count pickers need a working repository, so they are omitted for the
            // Unknown and error states.
            if (connection.AhCache.ConnectionStatus == GitConnectionStatus.OK)
            {
                if (this.ShowBranchPicker)
                {
                    var branches = (await connection.GetBranchesAsync().ToListAsync());
                    // Falls back to the first branch when none is marked as default; throws when the
                    // list is empty, which fails the whole page render.
                    var defaultBranch = branches?.FirstOrDefault(b => b.IsDefault)?.Name ?? branches?.FirstOrDefault()?.Name ?? throw new System.InvalidOperationException("no branches");
                    // A Branch from the query string takes priority over the default, even when it
                    // is not in the branch list.
                    var branchSelect = new Select(branches.Select(b => new Option(b.Name, b.Name))) { SelectedValue = !string.IsNullOrEmpty(this.Branch) ? this.Branch : defaultBranch };
                    filter.Add("Branch", branchSelect);
                    bannerSections.Add(new BannerSection("Branch:", branchSelect));
                }

                if (this.ShowCountPicker)
                {
                    // Built without a SelectedValue.
                    var countSelect = new Select(new[] { 50, 100, 250, 500, 1000 }.Select(n => new Option(n.ToString())));
                    filter.Add("Count", countSelect);
                    bannerSections.Add(new BannerSection("Count:", countSelect));
                }
            }

            // The filter goes into the head content, separate from the banner that also shows the
            // same pickers.
            this.HeadContent.Add(filter);

            var banner = new BuildMasterBanner(this.ApplicationId, Title, bannerSections.ToArray());
            // The label is the selected connection's name, but the URL uses the query-string
            // Repository, which may be null or name a different connection.
            banner.Add(connection.ConnectionName, ListBranchesPage.BuildUrl(this.ApplicationId, this.Repository));
            // The branch breadcrumb is added only when the query string supplies Branch. The
            // resolved default branch is not used here.
            if (this.Branch is not null) 
                banner.Add(this.Branch, BranchDetailsPage.BuildUrl(this.ApplicationId, this.Repository, this.Branch));

            // The banner is added before the main content so it renders at the top of the page.
            AhControls.Add(this.MainContent, banner, mainContent);
        }
    }
}
