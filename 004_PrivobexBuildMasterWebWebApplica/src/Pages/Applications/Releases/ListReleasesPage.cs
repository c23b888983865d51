/*
 * Renders the releases list page, either for one application or, in the global view, across every
 * application the user may manage releases in. CreateChildControls settles which application
 * applies, builds the Count, Status, Pipeline and Application filter dropdowns, and places them
 * both in a SimpleFilter and in the banner. It then adds the results table, whose rows come from a
 * local async iterator. That iterator queries the database with the query-string filters, sorts
 * the fetched rows by the table's ordering key, drops releases the user may not manage, and builds
 * each cell. Two static helpers build the Latest Deployment cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Releases
{
    [CanonicalUrl("/releases")]
    [AllowGlobalAccess]
    internal sealed class ListReleasesPage : BuildMasterSimplePage, IApplicationHandler, IPrivilegesValidator
    {
        /// <summary>
        /// Holds the raw row limit from the query string. The value "all" removes the limit, and
        /// the filter dropdown offers 25, 50, 100, 250 and "all".
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Count { get; set; }
        /// <summary>
        /// Used both as the database status filter and as text in the table heading.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Status { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Pipeline { get; set; }

        /// <summary>
        /// Bound from the query string. In the global view it acts as an optional application
        /// filter, and CreateChildControls overwrites it with the page's own application when that
        /// is not global.
        /// </summary>
        [IdQueryStringArgument(IsOptional = true)]
        public ApplicationId ApplicationId { get; set; }

        /// <summary>
        /// The explicit interface copy holds the page's application context, separate from the
        /// query-string filter above. It is read at the start of CreateChildControls.
        /// </summary>
        ApplicationId IApplicationHandler.ApplicationId { get; set; }

        /// <summary>
        /// Produces a URL carrying only the application, status and pipeline. Count is left off, so
        /// links built here fall back to the default limit.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId = default, string status = null, string pipeline = null) => 
            BuildUrlBase<ListReleasesPage>(applicationId, (Arg(nameof(Status), status)), (Arg(nameof(Pipeline), pipeline)));

        protected override void CreateChildControls()
        {
            // The page's own application wins over any ApplicationId in the query string. Every
            // later use of this.ApplicationId then filters to that application.
            var appId = ((IApplicationHandler)this).ApplicationId;
            if (!appId.IsGlobal)
                this.ApplicationId = appId;

            this.Title = (appId.Name ?? "All") + " Releases";

            var isAll = appId.IsGlobal;
            // With Count "50" and Status "Active" the heading reads "Latest 50 Active Releases".
            // With no Count it reads "All Active Releases".
            var header = this.Count != null ? $"Latest {this.Count} {this.Status} Releases" : $"All {this.Status} Releases";
            // The resequence and create links are hidden in the global view, where no single
            // application is fixed.
            var resultsBox = new TitledContainer(
                new TitledContainerHeading(
                    header,
                    new ActionButtonContainer(new A(ResequenceReleasesPage.BuildUrl(this.ApplicationId.Id), "resequence"), " | ", new ModalHyperLink(CreateReleasePage.BuildUrl(this.ApplicationId, null, null, null), "create")) { Visible = !isAll }
                ),
                this.BuildReleaseTable(isAll)
            );

            // The leading "any" option has an empty value, so choosing it clears the ApplicationId
            // filter. Only the global view fills the list, and it lists only applications where
            // the user can manage releases.
            var applicationBox = new Select(new Option("any", ""));
            if (appId.IsGlobal)
            {
                applicationBox.Controls.AddRange(ApplicationCache.GetApplications()
                    .Where(a => WebUserContext.CanPerformTask(BuildMasterSecuredTask.Releases_ManageRelease, applicationId: a.Application_Id))
                    .Select(a => new Option(a.Application_Name, a.Application_Id.ToString())));
            }
            if (this.ApplicationId.IsNotGlobal)
            {
                // A specific application, whether the page's own or the ApplicationId filter of the
                // global view, requires Releases_ManageRelease there. The unfiltered global view has no
                // page-wide check, and access is enforced per application in the dropdown and in each
                // table row.
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Releases_ManageRelease, applicationId: this.ApplicationId);
            }
            // The option values are the plain numbers plus "all", which matches what the row query
            // expects from Count.
            var countBox = new Select(
                from n in new[] { 25, 50, 100, 250 }
                select new Option(n.ToString()),
                new Option("all", "all")
            );
            var statusBox = new Select(
                new Option("any", ""),
                from v in ReleaseStatus.GetValues()
                select new Option(ReleaseStatus.GetName(v), v)
            );
            // The pipeline choices depend on this.ApplicationId, so they come from the page's
            // application or the current filter.
            var pipelineBox = new Select(
                new Option("any", ""),
                from p in PipelineCache.GetPipelinesAccessibleToApplication(this.ApplicationId)
                select new Option(p.ToAppRelativeId(this.ApplicationId))
            );

            // The keys must match the query-string property names so that a selection round-trips
            // into Count, Status, Pipeline and ApplicationId. The application filter is registered
            // only in the global view, where its dropdown is populated.
            var filter = new SimpleFilter(resultsBox) { { "Count", countBox }, { "Status", statusBox }, { "Pipeline", pipelineBox } };
            if (appId.IsGlobal)
                filter.Add("ApplicationId", applicationBox);
            this.HeadContent.Add(filter);

            // The same select controls appear in the banner, and the Application section is shown
            // only in the global view.
            this.MainContent.Add(
                new BuildMasterBanner(
                    appId,
                    "Releases",
                    new BannerSection("Application:", applicationBox) { Visible = appId.IsGlobal },
                    new BannerSection("Count:", countBox),
                    new BannerSection("Status:", statusBox),
                    new BannerSection("Pipeline:", pipelineBox)
                )
            );
            // Onboarding controls are built only when an application id is present. The create
            // button additionally needs Releases_ManageRelease on that application.
            this.MainContent.Add(
                new ContentContainer(
                    this.ApplicationId == null ? null : new OnboardingUtil(this, this.ApplicationId).CreateOnboardingControls(),
                    resultsBox,
                    new ActionButtonContainer(
                        new OpenModalButtonLink()
                        {
                            InnerText = "Create Release",
                            Href = CreateReleasePage.BuildUrl(this.ApplicationId.Id, null, null, null)
                        }
                    )
                    {
                        // The Create Release button needs both a fixed application and permission
                        // to manage releases in it.
                        Visible = !appId.IsGlobal && WebUserContext.CanPerformTask(BuildMasterSecuredTask.Releases_ManageRelease, applicationId: this.ApplicationId)
                    }
                )
            );
        }

        /// <summary>
        /// showApplicationName is true in the global view, and it toggles the Application column
        /// and its cells together. Each OrderByKey string must match a case in the switch inside
        /// getRowsAsync, or that column falls back to database order. Latest Build and Branch have
        /// no key and cannot be sorted.
        /// </summary>
        private AhTable BuildReleaseTable(bool showApplicationName)
        {
            return new AhTable(
                new AhTableHeaderRow(
                    new AhTableHeaderCell("Application") { OrderByKey = "Application_Name", Visible = showApplicationName },
                    new AhTableHeaderCell("Release") { OrderByKey = "Release_Sequence" },
                    "Latest Build",
                    "Branch",
                    new AhTableHeaderCell("Pipeline") { OrderByKey = "Pipeline_Name" },
                    new AhTableHeaderCell("Furthest Stage") { OrderByKey = "Furthest_PipelineStage_Name" },
                    new AhTableHeaderCell("Latest Deployment") { OrderByKey = "Latest_Execution_Start_Date" }
                )
            )
            {
                AllowOrdering = true,
                EmptyRowMessage = "There are no releases matching the specified criteria.",
                GetRowsAsync = getRowsAsync
            };

            // The database query runs each time the table asks for rows. Sorting happens in memory
            // after maxCount is applied, so a sort reorders only the fetched subset. With Count
            // 25, ordering by Application_Name sorts those 25 rows rather than all releases.
            async IAsyncEnumerable<AhTableRow> getRowsAsync(AhTableFilter input, [EnumeratorCancellation] CancellationToken cancellationToken)
            {
                var releases = await DB.Releases_GetReleasesAsync(
                    applicationId: this.ApplicationId,
                    releaseStatus: this.Status,
                    pipeline: AH.NullIf(this.Pipeline, string.Empty),
                    maxCount: this.Count == "all" ? null : (AH.ParseInt(this.Count) ?? 25)
                );
                // Any unknown or missing key keeps the database order. Releases without a
                // deployment date sort as DateTime.MinValue, so they come first ascending and last
                // descending.
                IEnumerable<Releases_Extended> sortedReleases = input.OrderBy switch
                {
                    "Application_Name" => input.Descending ? releases.OrderByDescending(r => r.Application_Name) : releases.OrderBy(r => r.Application_Name),
                    "Release_Sequence" => input.Descending ? releases.OrderByDescending(r => r.Release_Sequence) : releases.OrderBy(r => r.Release_Sequence),
                    "Pipeline_Name" => input.Descending ? releases.OrderByDescending(r => r.Pipeline_Name) : releases.OrderBy(r => r.Pipeline_Name),
                    "Furthest_PipelineStage_Name" => input.Descending ? releases.OrderByDescending(r => r.Furthest_PipelineStage_Name) : releases.OrderBy(r => r.Furthest_PipelineStage_Name),
                    "Latest_Execution_Start_Date" => input.Descending ? releases.OrderByDescending(r => r.Latest_Execution_Start_Date ?? DateTime.MinValue) : releases.OrderBy(r => r.Latest_Execution_Start_Date ?? DateTime.MinValue),
                    _ => releases.AsEnumerable()
                };

                // Rows are filtered by Releases_ManageRelease per application after the count limit is
                // applied, so a global list can show fewer than Count rows when some applications
                // are not permitted.
                var rows = sortedReleases.Where(r => WebUserContext.CanPerformTask(BuildMasterSecuredTask.Releases_ManageRelease, applicationId: r.Application_Id)).Select(r => new AhTableRow(
                    new AhTableCell(new A(ApplicationOverviewPage.BuildUrl(r.Application_Id), r.Application_Name).ToSecuredLink(BuildMasterSecuredTask.Releases_ManageRelease, r.Application_Id)) { Visible = showApplicationName },
                    new InfoBlock(new A(ReleaseOverviewPage.BuildUrl(r.Application_Id, r.Release_Id), r.Release_Name).ToSecuredLink(BuildMasterSecuredTask.Releases_ManageRelease, r.Application_Id)) { BlockType = r.ReleaseStatus_Name == ReleaseStatus.Active ? InfoBlockType.Information : r.ReleaseStatus_Name == ReleaseStatus.Deployed ? InfoBlockType.Success : r.ReleaseStatus_Name == ReleaseStatus.Cancelled ? InfoBlockType.Failed : InfoBlockType.Note, Solid = false },
                    (r.Latest_Build_Id == null) ? new I("(none)") : new A(BuildOverviewPage.BuildUrl(r.Application_Id, r.Latest_Build_Id.Value, r.Release_Number, r.Latest_Build_Number), "#" + r.Latest_Build_Number).ToSecuredLink(BuildMasterSecuredTask.Releases_ManageRelease, r.Application_Id),
                    r.GitBranch_Name != null ? new GitBranchHyperlink(r.Application_Id, r.GitRepository_Name, r.GitBranch_Name) : r.Latest_Build_GitBranch_Name != null ? new GitBranchHyperlink(r.Application_Id, r.Latest_Build_GitRepository_Name, r.Latest_Build_GitBranch_Name) : null,
                    new PipelineHyperlink(r.Application_Id, r.Pipeline_Name),
                    (r.Furthest_PipelineStage_Name == null) ? new I("(none)") : new Span(r.Furthest_PipelineStage_Name),
                    GetLatestDeployment(r)
                ));

                // The permission checks and cell construction run lazily as each row is yielded,
                // not before the first row is returned.
                foreach (var row in rows)
                    yield return row;
            }
        }

        /// <summary>
        /// Shows "(none)" unless both the execution id and its start date exist. The start time
        /// becomes a link only when the user may view executions in that execution's environment;
        /// otherwise it is plain text.
        /// </summary>
        private static ISimpleControl GetLatestDeployment(Releases_Extended r)
        {
            if (r.Latest_Execution_Id == null || r.Latest_Execution_Start_Date == null)
                return new I("(none)");

            bool canLink = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Executions_ViewExecution, applicationId: r.Application_Id, environmentId: r.Latest_Execution_Environment_Id, serverId: null);
            var status = GetInfoBlockType(r);
            string statusName = WUtil.FormatUtcDateTime(r.Latest_Execution_Start_Date.Value);
            if (canLink)
                return new InfoBlock(new A(ExecutionDetailsPage.BuildUrl(r.Latest_Execution_Id.Value), statusName)) { BlockType = status, Solid = false };
            else
                return new InfoBlock(statusName) { BlockType = status, Solid = false };
        }
        /// <summary>
        /// The run state is checked before the status code, so a row with run state "X" shows
        /// Canceled even if its status is "S". A null run state or "P" yields Information.
        /// Otherwise the status codes "S", "W" and "E" map to Success, Warning and Failed, and
        /// anything else becomes Note.
        /// </summary>
        private static InfoBlockType GetInfoBlockType(Releases_Extended r)
        {
            if (r.Latest_Execution_RunState_Code == null)
                return InfoBlockType.Information;
            else if (r.Latest_Execution_RunState_Code == "P")
                return InfoBlockType.Information;
            else if (r.Latest_Execution_RunState_Code == "X")
                return InfoBlockType.Canceled;
            else if (r.Latest_Execution_Status_Code == "S")
                return InfoBlockType.Success;
            else if (r.Latest_Execution_Status_Code == "W")
                return InfoBlockType.Warning;
            else if (r.Latest_Execution_Status_Code == "E")
                return InfoBlockType.Failed;
            else
                return InfoBlockType.Note;
        }

        /// <summary>
        /// The body is empty, and the page's privilege checks run inside CreateChildControls and
        /// per row instead.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
