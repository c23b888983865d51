/*
 * Base class for pages that show one raft item, taking the raft, item name, item type and
 * application from one query-string argument. CreateRaftAsync opens the matching repository,
 * narrowed to the application when it is not global, and CreateBannerControl builds the navigation
 * header as an admin breadcrumb, an application banner or a plain breadcrumb.
 */
using System.Threading.Tasks;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;
using Privobex.BuildMaster.Web.WebApplication.Pages.Scripts;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Rafts
{
    internal abstract class RaftItemPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Each of the four properties below reads from this one parsed argument.
        /// </summary>
        [RaftItemIdQueryStringArgument]
        public RaftItemId RaftItemId { get; set; }

        protected RaftId RaftId => this.RaftItemId.RaftId;
        protected string ItemName => this.RaftItemId.ItemName;

        protected RaftItemType ItemType => this.RaftItemId.ItemType;
        protected ApplicationId ApplicationId => this.RaftItemId.ApplicationId;

        /// <summary>
        /// The caller owns and must dispose the result. For a global application it is the raft
        /// itself; otherwise the project-scoped repository is fetched first and only then is the
        /// parent raft disposed.
        /// </summary>
        protected async Task<RaftRepository2> CreateRaftAsync()
        {
            var raft = await Factory.CreateRaftAsync(this.RaftId);
            if (this.ApplicationId.IsGlobal)
                return raft;

            var projectRaft = await raft.GetProjectScopedRaftRepositoryAsync(this.ApplicationId.Name);
            raft.Dispose();
            return projectRaft;
        }

        protected ISimpleControl CreateBannerControl(string title, bool adminView, params BannerSection[] bannerSections)
        {
            // A caller may pass null explicitly for the params array; it becomes an empty array so
            // the banners always get one.
            bannerSections = bannerSections ?? new BannerSection[0];

            if (adminView)
            {
                // Admin trail: Administration, Rafts, the Items list for this raft and
                // application, then the title.
                return new BreadcrumbBanner(bannerSections)
                {
                    { "Administration", AdministrationOverviewPage.BuildUrl() },
                    { "Rafts", ListRaftsPage.BuildUrl() },
                    { "Items", ListRaftItemsPage.BuildUrl(this.RaftId, this.ApplicationId) },
                    title
                };
            }

            if (this.ApplicationId.IsNotGlobal)
            {
                var banner = new ApplicationNavigationBanner(this.ApplicationId.Id, this.ApplicationId.Name, title, bannerSections);
                // Only script and pipeline items get a link to their list page; ImportedScript
                // counts as a script here.
                switch (this.ItemType)
                {
                    case RaftItemType.Script:
                    case RaftItemType.PowerShellScript:
                    case RaftItemType.PipelineScript:
                    case RaftItemType.ImportedScript:
                        banner.Add("Scripts", ListScriptsPage.BuildUrl(applicationId: this.ApplicationId.Id));
                        break;
                    case RaftItemType.Pipeline:
                        banner.Add("Pipelines", ListPipelinesPage.BuildUrl(applicationId: this.ApplicationId.Id));
                        break;
                }
                return banner;
            }
            else
            {
                var banner = new BreadcrumbBanner(bannerSections);
                // Same mapping as above without ImportedScript, using global list URLs.
                switch(this.ItemType)
                {
                    case RaftItemType.Script:
                    case RaftItemType.PowerShellScript:
                    case RaftItemType.PipelineScript:
                        banner.Add("Scripts", ListScriptsPage.BuildUrl());
                        break;
                    case RaftItemType.Pipeline:
                        banner.Add("Pipelines", ListPipelinesPage.BuildUrl());
                        break;
                }
                // Added after the list link so the title ends the breadcrumb.
                banner.Add(title);

                return banner;
            }
        }
    }
}
