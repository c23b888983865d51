/*
 * Renders the build list page: it reads optional query-string filters, loads the matching builds,
 * and shows them in a table under a banner of filter drop-downs. When the page is resolved for a
 * single application, it filters by release and offers a Create Build button. When it is global,
 * it filters by application instead, and only lists applications the user may view builds for. The
 * nested BuildHistory control turns each build row into linked cells with colour-coded status
 * blocks.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Deploy;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.BuildMaster.Web.WebApplication;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using System.Collections.Generic;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds
{
    [CanonicalUrl("/builds")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Builds_ViewBuild)]
    [AllowGlobalAccess]
    internal sealed class ListBuildsPage : BuildMasterSimplePage, IApplicationHandler
    {
        /// <summary>
        /// Filters taken from the query string. Count accepts "all" or a number, and the other
        /// values are passed straight to the build query.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string ReleaseNumber { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Status { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Count { get; set; }
        /// <summary>
        /// The public ApplicationId is bound from the query string, while the explicit
        /// IApplicationHandler.ApplicationId below is set through the interface, so the two can
        /// differ until CreateChildControls reconciles them.
        /// </summary>
        [IdQueryStringArgument(IsOptional = true)]
        public Privobex.BuildMaster.ApplicationId ApplicationId { get; set; } 
        ApplicationId IApplicationHandler.ApplicationId { get; set; }

        public static string BuildUrl(ApplicationId applicationId = new ApplicationId()) => BuildUrlBase<ListBuildsPage>(applicationId);

        protected override void CreateChildControls()
        {
            // When the handler's application is not global, it overwrites the query-string value,
            // so later code can rely on this.ApplicationId alone.
            var @global = ((IApplicationHandler)this).ApplicationId.IsGlobal;
            if (!@global)
                this.ApplicationId = ((IApplicationHandler)this).ApplicationId;

            this.Title = (!@global ? this.ApplicationId.Name + " Builds" : "All Builds");

            // Count "all" passes a null limit. Otherwise Count is parsed, and 25 is used when
            // parsing yields no value, so a missing or non-numeric Count shows 25 builds.
            var builds = DB.Builds_GetBuilds((int?)this.ApplicationId, ReleaseNumber, Status, Count == "all" ? null : AH.ParseInt(Count) ?? 25);
            var content = new BuildHistory(builds, @global);

            var ddlCount = new Select(
                new Option("25"),
                new Option("50"),
                new Option("100"),
                new Option("250"),
                new Option("500"),
                new Option("all", "all")
            );

            // The empty-valued first option means "any status"; the rest are the BuildStatus
            // values.
            var ddlStatus = new Select(
                new Option("any status", ""),
                BuildStatus.ToArray().Select(s => new Option(s))
            );

            var ddlReleases = new Select(new Option("any release", ""));

            var ddlApplications = new Select(new Option("any", ""));
            if (@global)
            {
                // Only applications for which the current user may view builds are offered,
                // checked per application.
                ddlApplications.Controls.AddRange(ApplicationCache.GetApplications(false)
                    .Where(a => WebUserContext.CanPerformTask(BuildMasterSecuredTask.Builds_ViewBuild, null, a.Application_Id, null, null))
                    .Select(a => new Option(a.Application_Name, a.Application_Id.ToString()))
                );
            }

            if (!@global)
            {
                // A typed null for the third argument of the release query.
                int? any = null;
                ddlReleases.Controls.AddRange(DB.Releases_GetReleasesSlim((int?)this.ApplicationId, null, any)
                    .Select(r => new Option(r.Release_Name, r.Release_Number))
                );
            }

            // The filter keys match the query-string property names above, so a selected drop-down
            // value comes back as the corresponding filter on the next request.
            var filter = new SimpleFilter(content)
            {
                { "Count", ddlCount }, { "Status", ddlStatus }
            };
            // Global pages filter by application and per-application pages by release, mirroring
            // the banner sections shown below.
            if (@global)
            {
                filter.Add("ApplicationId", ddlApplications);
            }
            else
            {
                filter.Add("ReleaseNumber", ddlReleases);
            }
            this.HeadContent.Add(filter);

            // The banner gets a null application when global. Its application and release sections
            // are toggled the same way as the filter entries.
            this.MainContent.Add(new BuildMasterBanner(!@global ? this.ApplicationId : (ApplicationId)(int?)null, "Builds",
                new BannerSection("Application:", ddlApplications) { Visible = @global },
                new BannerSection("Release:", ddlReleases) { Visible = !@global },
                new BannerSection("Count:", ddlCount),
                new BannerSection("Status:", ddlStatus)
            ));

            this.MainContent.Add(
                new ContentContainer(
                    this.ApplicationId == (ApplicationId)(int?)null ? new SimplePageControl() : new OnboardingUtil(this, this.ApplicationId).CreateOnboardingControls(),
                    new BorderBox(content),
                    new ActionButtonContainer(
                        new OpenModalButtonLink(CreateBuildPage.BuildUrl(this.ApplicationId.Id), "Create Build")
                            { Visible = !this.ApplicationId.IsGlobal && WebUserContext.CanPerformTask(BuildMasterSecuredTask.Builds_CreateBuild, null, (int?)this.ApplicationId, null, null) }
                    )
                )
            );
        }

        /// <summary>
        /// Builds the history table, or a plain message when the list is empty. IsIdRequired gives
        /// it an id, since the filter is constructed with this control.
        /// </summary>
        private sealed class BuildHistory : Div
        {
            public BuildHistory(IList<Builds_Extended> builds, bool global)
            {
                this.IsIdRequired = true;

                if (builds.Count > 0)
                {
                    var table = new AhTable();

                    foreach (var build in builds)
                    {
                        // The Branch cell stays null when the build has no Git branch.
                        var branchLink = build.GitBranch_Name != null
                            ? new GitBranchHyperlink(build)
                            : null;

                        // The latest deployment cell links to the execution details, coloured by
                        // the combined run state and status; builds never executed show "(none)".
                        object executionTime = 
                            build.Latest_Execution_Id != null 
                            ? new InfoBlock(new A(ExecutionDetailsPage.BuildUrl(build.Latest_Execution_Id!.Value), WUtil.FormatUtcDateTime(build.Latest_Execution_Date))) { BlockType = GetBlockTypeFromConflatedExecutionStatus(build), Solid = false } 
                            : new I("(none)");

                        // The deployments link is secured by the execution-view task for the
                        // build's own application.
                        var actions = new ActionButtonContainer(
                            new A(ListDeploysPage.BuildUrl((ApplicationId)build.Application_Id, build.Release_Number, build.Build_Number), "view deployments")
                                .ToSecuredLink(BuildMasterSecuredTask.Executions_ViewExecution, build.Application_Id)
                        );

                        // Six cells per row, matching the six headers added after the loop; the
                        // last, unnamed column holds the actions.
                        table.AddRow(new BuildHyperlink(build) { ShowApplication = global }, branchLink, new InfoBlock(build.BuildStatus_Name) { BlockType = GetBlockTypeFromBuildStatus(build.BuildStatus_Name), Solid = false }, GetPipelineAndFurthestStage(build), executionTime, actions);
                    }

                    table.AddHeaderRow(new AhTableHeaderRow("Build", "Branch", "Status", "Pipeline (Stage)", "Latest Deployment", string.Empty));

                    this.Controls.Add(table);
                }
                else
                {
                    this.Controls.Add(new P("There are no builds to display."));
                }
            }

            /// <summary>
            /// Combines the pipeline link with the furthest stage reached. For example, pipeline
            /// "Release" with stage "Testing" gives the link followed by " (Testing)". A build with
            /// no pipeline but a stage gives an italic "none (Testing)".
            /// </summary>
            private static object GetPipelineAndFurthestStage(Builds_Extended build)
            {
                object baseResult = build.Pipeline_Name == null
                    ? new I("none")
                    : new PipelineHyperlink((ApplicationId)build.Application_Id, build.Pipeline_Name);
                if (build.Furthest_PipelineStage_Name == null)
                    return baseResult;

                return new SimplePageControl(
                    baseResult,
                    " (" + build.Furthest_PipelineStage_Name + ")"
                );
            }

            /// <summary>
            /// Run state is checked before status, so a run state of "X" yields SolidError even if
            /// the status code is "S". A null or "P" run state gives Information, and unmatched
            /// codes give Default.
            /// </summary>
            private static InfoBlockType GetBlockTypeFromConflatedExecutionStatus(Builds_Extended build)
            {
                if (build.Latest_Execution_RunState_Code == null) return InfoBlockType.Information;
                if (build.Latest_Execution_RunState_Code == "P") return InfoBlockType.Information;
                if (build.Latest_Execution_RunState_Code == "X") return InfoBlockType.SolidError;
                if (build.Latest_Execution_Status_Code == "S") return InfoBlockType.SolidSuccess;
                if (build.Latest_Execution_Status_Code == "W") return InfoBlockType.Warning;
                if (build.Latest_Execution_Status_Code == "E") return InfoBlockType.Error;
                return InfoBlockType.Default;
            }

            /// <summary>
            /// Maps the three known build status names to colours; any other name, including null,
            /// gets Default.
            /// </summary>
            private static InfoBlockType GetBlockTypeFromBuildStatus(string status)
            {
                if (status == "Active") return InfoBlockType.Information;
                if (status == "Deployed") return InfoBlockType.SolidSuccess;
                if (status == "Rejected") return InfoBlockType.Error;
                return InfoBlockType.Default;
            }
        }
    }
}
