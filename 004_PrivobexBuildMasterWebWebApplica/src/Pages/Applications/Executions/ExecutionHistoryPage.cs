/*
 * Renders an application's deployment history as a filterable table. Query-string arguments bound
 * to the properties below feed two things: the filter dropdowns and a single
 * DB.Builds_GetStageTargetExecutions call. Each returned execution becomes one five-column row,
 * colored by a local switch on promotion status and by GetConflatedExecutionStatus on run-state
 * and status codes. The build dropdown is populated, registered with the filter and shown in the
 * banner only when a release number is present, because builds are listed per release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Executions
{
    [ApplicationCanonicalUrl("/executions/history")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Executions_ViewExecution)]
    [ApplicationNavigationCategory(PrimaryApplicationNavigationCategory.DeploymentPlans)]
    internal sealed class ExecutionHistoryPage : ApplicationSimplePageBase
    {
        /// <summary>
        /// Read in CreateChildControls: "all" means no row limit, text that AH.ParseInt turns into
        /// a number is used as the limit, and a null parse result falls back to 25.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Count { get; set; } // not setting a default value here so that it doesn't come back in the URL on submission

        [QueryStringArgument(IsOptional = true)]
        public string BuildNumber { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string ReleaseNumber { get; set; }

        /// <summary>
        /// nullable because http args complains un-nullable enums don't have a default
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? EnvironmentId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string StageName { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string Status { get; set; }

        /// <summary>
        /// Lets other pages link here pre-filtered by release, build or environment; the
        /// Deployments tab on this page calls it with only the application id.
        /// </summary>
        public static string BuildUrl(int applicationId, string releaseNumber = null, string buildNumber = null, int? environmentId = null)
        {
            return BuildBaseUrl<ExecutionHistoryPage>(applicationId, Arg(nameof(ReleaseNumber), releaseNumber), Arg(nameof(BuildNumber), buildNumber), Arg(nameof(EnvironmentId), environmentId));
        }

        protected override void CreateChildControls()
        {
            // A missing application leaves the title as just " Deployment History", since the
            // null-conditional yields an empty name.
            var application = ApplicationCache.GetApplication(this.ApplicationId);
            this.Title = $"{application?.Application_Name} Deployment History";

            var table = new StyledTable(new StyledTableHeaderRow("Rel", "Bld", "Execution", "Deployment", "Execution Time")) { ID = "tblExecutions" };

            // The numeric options carry only their text, while "all" has an explicit value that
            // the execution query maps to no limit.
            var countSelect = new Select(new[] {25, 50, 100, 250, 500, 1000}.Select(n => new Option(n.ToString())), new Option("all", "all"));

            // Shows release names but submits release numbers, which is what ReleaseNumber and the
            // execution query expect.
            var releaseSelect = new Select(
                new Option("any", ""),
                from r in DB.Releases_GetReleasesSlim(this.ApplicationId, releaseStatus: null, environmentId: null)
                select new Option(r.Release_Name, r.Release_Number)
            );

            var buildSelect = new Select(new Option("any", ""));
            // Builds are fetched for one release, so without a release the list holds only "any".
            if (!string.IsNullOrEmpty(this.ReleaseNumber))
                buildSelect.Items.AddRange(DB.Builds_GetBuilds(this.ApplicationId, this.ReleaseNumber).Select(b => new Option(b.Build_Number)));

            // Collects the stages of every valid pipeline the application can use, keeps the first
            // stage seen for each name, and orders by that stage's position in its own pipeline.
            // Example: A has Build(0), Test(1) and B has Integration(0), Test(1), Prod(2); the
            // result is Build, Integration, Test, Prod. Ties keep first-seen order because LINQ
            // ordering is stable.
            var stageSelect = new Select(
                new Option("any", ""),
                from stg in PipelineCache.GetPipelinesAccessibleToApplication(this.ApplicationId, false, false)
                    .Where(p => p.Valid)
                    .SelectMany(p => p.Pipeline.Stages.Select((s, i) => (Name: s.Name, Index: i)))
                    .GroupBy(s => s.Name)
                    .Select(grp => grp.First())
                orderby stg.Index
                select new Option(stg.Name)
            );

            // The values S, W and E are the same ExecutionStatus_Code values that
            // GetConflatedExecutionStatus maps to colors.
            var statusSelect = new Select(
                new Option("any", ""),
                new Option("normal", "S"),
                new Option("warning", "W"),
                new Option("error", "E")
            );

            // Keys are the property names, so each dropdown posts back into the query-string
            // argument of the same name.
            var searchFilter = new SimpleFilter(table)
            {
                { nameof(this.Count), countSelect },
                { nameof(this.ReleaseNumber), releaseSelect },
                { nameof(this.StageName), stageSelect },
                { nameof(this.Status), statusSelect }
            };

            // Same condition as the build dropdown's contents and its banner visibility, so the
            // filter never binds a build list that was not loaded.
            if (!string.IsNullOrEmpty(this.ReleaseNumber))
                searchFilter.Add(nameof(this.BuildNumber), buildSelect);

            // Count mapping: "all" gives null (no limit), "100" gives 100, and a missing value
            // gives 25. The environment is passed as null here, whatever EnvironmentId holds.
            var executions = DB.Builds_GetStageTargetExecutions(
                applicationId: this.ApplicationId,
                releaseNumber: this.ReleaseNumber,
                buildNumber: this.BuildNumber,
                environmentId: null,
                stageName: this.StageName,
                count: this.Count == "all" ? (int?)null : AH.ParseInt(this.Count) ?? 25,
                status: this.Status
            );

            foreach (PipelineStageTargetExecutions_Extended execution in executions)
            {
                // Local function capturing the current loop's execution, so each row builds its
                // own promotion cell.
                StyledTableCell getPromotionCell()
                {
                    var status = execution.PromotionStatus_Name;
                    if (!string.IsNullOrEmpty(status))
                    {
                        return new StyledTableCell(
                            new InfoBlock(
                                new SecuredLink
                                {
                                    Href = BuildOverviewPage.BuildUrl(execution),
                                    EnvironmentId = execution.Environment_Id.GetValueOrDefault(),
                                    Tasks = new[] { BuildMasterSecuredTask.Builds_DeployBuild },
                                    InnerText = WUtil.FormatUtcDateTime(execution.Promoted_Date),
                                }
                            )
                            {
                                // Any promotion status name other than these four renders as
                                // Disabled.
                                BlockType = status switch
                                {
                                    "AwaitingExecution" => InfoBlockType.Pending,
                                    "Completed" => InfoBlockType.Normal,
                                    "Executing" => InfoBlockType.Working,
                                    "Failed" => InfoBlockType.Error,
                                    _ => InfoBlockType.Disabled
                                },
                                Solid = false
                            }
                        );
                    }

                    // Executions with no promotion status get a plain "N/A" cell.
                    return new StyledTableCell("N/A");
                }

                LiteralHtml getExecutionTime()
                {
                    var executionTime = "<i>N/A</i>";

                    if (execution.ExecutionEnded_Date.HasValue)
                    {
                        // Example: a run of 125.5 seconds gives Floor(125.5 / 60) = 2 and 125.5 %
                        // 60 = 5.5, rendered as "2min,&nbsp;5.50s". With no end date, the italic
                        // "N/A" stays.
                        var secondsTotal = (execution.ExecutionEnded_Date.Value - execution.ExecutionStart_Date).TotalMilliseconds / 1000d;
                        executionTime = $"{Math.Floor(secondsTotal / 60d):0}min,&nbsp;{secondsTotal % 60d:0.00}s";
                    }

                    return new LiteralHtml(executionTime);
                }

                table.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell(new object[]
                            {
                                new SecuredLink
                                {
                                    // When there is no release id, the link is hidden and the "-"
                                    // text shows in its place; GetValueOrDefault only keeps URL
                                    // building from failing for the hidden link.
                                    Href = ReleaseOverviewPage.BuildUrl(execution.Application_Id.Value, execution.Release_Id.GetValueOrDefault()),
                                    Tasks = new[] { BuildMasterSecuredTask.Executions_ViewExecution },
                                    InnerText = execution.Release_Number,
                                    Visible = execution.Release_Id.HasValue,
                                },
                                execution.Release_Id.HasValue ? "" : "-"
                            }
                        ),
                        new SecuredLink
                        {
                            Href = BuildOverviewPage.BuildUrl(execution),
                            InnerText = execution.Build_Number,
                            Tasks = new[] { BuildMasterSecuredTask.Executions_ViewExecution }
                        },
                        new StyledTableCell(
                            new InfoBlock(
                                new SecuredLink
                                {
                                    Href = ExecutionDetailsPage.BuildUrl(execution.Execution_Id, null),
                                    EnvironmentId = execution.Environment_Id.GetValueOrDefault(),
                                    Tasks = new[] { BuildMasterSecuredTask.Builds_DeployBuild },
                                    InnerText = WUtil.FormatUtcDateTime(execution.ExecutionStart_Date)
                                }
                            ) { BlockType = GetConflatedExecutionStatus(execution), Solid = false },
                            " in " + execution.PipelineStage_Name + "::" + execution.Environment_Name,
                            " by " + execution.CreatedBy_User_Name
                        ),
                        getPromotionCell(),
                        getExecutionTime()
                    )
                );
            }

            // A count of one means only the header row exists, so no execution matched; the
            // message spans all five columns.
            if (table.Rows.Count == 1)
            {
                table.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell("There are no executions that match the search criteria.") { ColumnSpan = 5 }
                    )
                );
            }

            // The filter goes in the head content, while the banner below hosts the same select
            // instances so both share one set of values.
            this.HeadContent.Add(searchFilter);

            // The Bld banner section uses the same release test as the build filter registration.
            this.MainContent.Add(
                new ApplicationNavigationBanner(
                    this.ApplicationId,
                    this.Title,
                    new BannerSection("Count:", countSelect),
                    new BannerSection("Rel:", releaseSelect),
                    new BannerSection("Bld:", buildSelect) { Visible = !string.IsNullOrEmpty(this.ReleaseNumber) },
                    new BannerSection("Stage:", stageSelect),
                    new BannerSection("Status:", statusSelect)
                ),
                new ContentContainer(
                    new UnderlinedTabs(
                        new Tab("Builds", target: ListBuildsPage.BuildUrl(this.ApplicationId)),
                        new Tab("Triggers", target: ApplicationAutomaticBuildTriggersPage.BuildUrl(this.ApplicationId)),
                        new Tab("Deployments", target: BuildUrl(this.ApplicationId), selected: true),
                        new Tab("Unit Tests", target: BuildTestResultsPage.BuildUrl(this.ApplicationId))
                    ),
                    table
                )
            );
        }

        /// <summary>
        /// Run state is checked before outcome, so an execution with run state "X" shows Working
        /// even if its status is "E". Run state "P" and a null run state both show Paused. Only
        /// after those checks do status codes E, W and S choose Error, Warning or Normal.
        /// </summary>
        private InfoBlockType GetConflatedExecutionStatus(PipelineStageTargetExecutions_Extended b)
        {
            if (b.ExecutionRunState_Code == "X")
                return InfoBlockType.Working;
            else if (b.ExecutionRunState_Code == "P")
                return InfoBlockType.Paused;
            else if (b.ExecutionRunState_Code == null)
                return InfoBlockType.Paused;
            else if (b.ExecutionStatus_Code == "E")
                return InfoBlockType.Error;
            else if (b.ExecutionStatus_Code == "W")
                return InfoBlockType.Warning;
            else if (b.ExecutionStatus_Code == "S")
                return InfoBlockType.Normal;
            // Any other combination of codes falls through to Disabled.
            return InfoBlockType.Disabled;
        }
    }
}
