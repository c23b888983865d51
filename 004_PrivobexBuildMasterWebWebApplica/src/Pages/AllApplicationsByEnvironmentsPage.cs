/*
 * Renders a page that lists applications under their application groups, each with a timeline of
 * its latest execution in every environment its pipelines target. CreateChildControls builds the
 * group and status dropdowns, then calls the local function GetContent. GetContent joins database
 * rows with ApplicationCache and PipelineCache data in memory and builds one table per group. The
 * dropdowns and the finished content are handed to a SimpleFilter keyed by the query-string names.
 * CreateSecuredLink renders each link as plain text when the user lacks the task for that
 * application. A stylesheet is added, plus a dark-mode one when enabled.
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
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages
{
    /// <summary>
    /// The empty IPrivilegesValidator implementation adds no page-level check. Visibility is
    /// instead narrowed per application by the Applications_ViewApplication filter in GetContent.
    /// </summary>
    [PageTitle("Applications (By Environment)")]
    [CanonicalUrl("/all-applications/environments")]
    internal sealed class AllApplicationsByEnvironmentsPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Null means no group filter. A value keeps only applications for which
        /// ApplicationCache.IsMemberOfGroup returns true, and applications with no group are
        /// dropped.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationGroupId { get; set; }
        /// <summary>
        /// Compared literally against the option values "Failed Only" and "Successful Only". Any
        /// other value, including null or empty, leaves executions unfiltered.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string BuildStatus { get; set; }

        /// <summary>
        /// Only the group argument is put in the URL, so a link built here always starts with no
        /// status filter.
        /// </summary>
        public static string BuildUrl(int? applicationGroupId = null) => HttpArgumentProvider.BuildUrl<AllApplicationsByEnvironmentsPage>(Arg("ApplicationGroupId", applicationGroupId));

        protected override void CreateChildControls()
        {
            // Invalidated before GetContent reads GetApplications and IsMemberOfGroup from the
            // cache.
            ApplicationCache.Invalidate();
            // Keyed by group id so that GetContent can look up each group's record from its group
            // key. Key 0, used for ungrouped applications, finds nothing unless a group has id 0.
            var appGroupInfo = DB.ApplicationGroups_GetApplicationGroups().ToSortedList(g => g.ApplicationGroup_Id);
            // Options are ordered by the full name including parent groups. The leading "any"
            // option carries an empty value.
            var ddlAppGroup = new Select(
                new Option("any", string.Empty),
                appGroupInfo.Values
                    .Select(g => (g, name: g.NameWithParentGroups))
                    .OrderBy(a => a.name)
                    .Select(a => new Option(a.name, a.g.ApplicationGroup_Id.ToString()))
                );
            var ddlBuildStatus = new Select(
                new Option("any", string.Empty),
                new Option("Failed Only", "Failed Only"),
                new Option("Successful Only", "Successful Only")
            );

            // Built before the filter because SimpleFilter takes the content element. As a local
            // function, GetContent captures ddlAppGroup and appGroupInfo declared above.
            var content = GetContent();

            var filter = new SimpleFilter(content)
            {
                { "ApplicationGroupId", ddlAppGroup },
                { "BuildStatus", ddlBuildStatus },
            };

            HeadContent.Add(filter);

            MainContent.Add(
                new Banner(
                    "Applications",
                    new BannerSection("Group:", ddlAppGroup),
                    new BannerSection("Status:", ddlBuildStatus)
                ),
                new ContentContainer(AllApplicationsPage.GetTabsAndButtonContainer(this), content)
            );

            Element GetContent()
            {
                // Only status code "E" counts as failed, and every other code passes "Successful
                // Only". For example, an execution with status "W" is kept under that filter.
                Func<Applications_LatestEnvironmentExecutions, bool> buildStatusFilter;
                if (this.BuildStatus == "Failed Only")
                    buildStatusFilter = r => r.ExecutionStatus_Code == "E";
                else if (this.BuildStatus == "Successful Only")
                    buildStatusFilter = r => r.ExecutionStatus_Code != "E";
                else
                    buildStatusFilter = r => true;

                // Maps application id to the set of pipelines that application uses, resolved
                // through PipelineCache. Pipelines the cache returns as null are left out.
                // Applications with no entry later get no environments at all.
                Dictionary<int, HashSet<Pipeline>> pipelinesInUseByApplications = DB.Pipelines_GetPipelinesUsedByApplications()
                    .GroupBy(p => p.Application_Id.Value)
                    .ToDictionary(
                        keySelector: g => g.Key,
                        elementSelector: g => g.Select(p => PipelineCache.GetPipeline(p.Application_Id, p.Pipeline_Name).Pipeline).Where(p => p != null).ToHashSet()
                    );

                // The latest executions, narrowed by the parsed value of the group dropdown, are
                // joined to applications below by Application_Id.
                var applicationList = DB.Applications_GetLatestEnvironmentExecutions(null, AH.ParseInt(ddlAppGroup.SelectedValue));

                // In the query below, an environment counts as used by an application when any
                // target in any stage of its pipelines names it, compared case-insensitively. The
                // list keeps the order of this list.
                var allEnvironments = DB.Environments_GetEnvironments();

                // In the query below, each used environment takes the first of the application's
                // latest executions for it that passes buildStatusFilter, or null. Applications
                // are grouped by ApplicationGroup_Id, with 0 for none. Groups are ordered by name,
                // and a group not found (Group null) sorts first because null orders before any
                // string.
                var content = new Div { Class = "all-applications2" };

                // Applications are filtered by the group from the query string and by the
                // Applications_ViewApplication privilege. Then each one is paired with its latest
                // executions, which may be an empty sequence. Applications with no pipelines are
                // still listed.
                var groupedApps = ApplicationCache.GetApplications()
                    .Where(a =>
                        !this.ApplicationGroupId.HasValue
                        || (a.ApplicationGroup_Id.HasValue && ApplicationCache.IsMemberOfGroup(a, this.ApplicationGroupId.Value))
                    )
                    .Where(a => WebUserContext.CanPerformTask(BuildMasterSecuredTask.Applications_ViewApplication, null, a.Application_Id, null, null))
                    .GroupJoin(
                        inner: applicationList,
                        outerKeySelector: a => a.Application_Id,
                        innerKeySelector: exec => exec.Application_Id,
                        resultSelector: (a, latestExecutions) => (app: a, latestExecutions)
                    )
                    .Select(a => new
                    {
                        Application = a.app,
                        a.latestExecutions,
                        usedEnvironments = allEnvironments
                            .Select(env => new
                            {
                                env,
                                appPipelines = pipelinesInUseByApplications.GetValueOrDefault(a.app.Application_Id)
                            })
                            .Where(c => c.appPipelines != null)
                            .Select(c => new
                            {
                                c,
                                pipelineEnvs = c.appPipelines.SelectMany(p => p.Stages).SelectMany(s => s.Targets).Select(t => t.EnvironmentName)
                            })
                            .Where(e => e.pipelineEnvs.Contains(e.c.env.Environment_Name, StringComparer.OrdinalIgnoreCase))
                            .Select(e => e.c.env)
                            .ToList(),
                    })
                    .Select(a => new
                    {
                        AppData = a,
                        environmentExecutions = a.usedEnvironments
                            .GroupJoin(
                                inner: a.latestExecutions,
                                outerKeySelector: env => env.Environment_Id,
                                innerKeySelector: lex => lex.Environment_Id,
                                resultSelector: (env, executions) => new { Environment = env, Execution = executions.Where(buildStatusFilter).FirstOrDefault() }
                            )
                            .ToList()
                    })
                    .GroupBy(
                        keySelector: a => a.AppData.Application.ApplicationGroup_Id ?? 0,
                        elementSelector: a => new { a.AppData.Application, EnvironmentExecutions = a.environmentExecutions }
                    )
                    .Select(grouped => new { Group = appGroupInfo.GetValueOrDefault(grouped.Key), Apps = grouped })
                    .OrderBy(g => g.Group?.ApplicationGroup_Name);

                foreach (var apps in groupedApps)
                {
                    // Each group gets its own table, with one row per application.
                    var table = new AhTable { Classes = { "active-applications" } };

                    bool atLeastOneAppFound = false;

                    foreach (var item in apps.Apps)
                    {
                        atLeastOneAppFound = true;

                        var timeline = new Timeline3 { DisplayTriangles = false };

                        // Set only when some environment has an execution after status filtering.
                        // So with "Failed Only", an application whose latest executions all
                        // succeeded shows the no-executions message instead of a timeline.
                        bool atLeastOneStageFound = false;

                        foreach (var env in item.EnvironmentExecutions)
                        {
                            var timelineStage = new Timeline3Item { Title = env.Environment.Environment_Name };
                            // Null when the environment has no latest execution or the execution
                            // was removed by the status filter. The stage is still drawn, marked
                            // not applicable.
                            if (env.Execution == null)
                            {
                                timelineStage.Status = StatusType.NotApplicable;
                            }
                            else
                            {
                                atLeastOneStageFound = true;

                                // Run state is checked before the result. For example, an
                                // execution with run state "P" and status "E" shows as Pending,
                                // not Failed. Status "E" shows as Failed, "W" as Warning, and any
                                // other status as Success.
                                if (env.Execution.ExecutionRunState_Code == "X")
                                    timelineStage.Status = StatusType.Loading;
                                else if (env.Execution.ExecutionRunState_Code == "P")
                                    timelineStage.Status = StatusType.Pending;
                                else if (env.Execution.ExecutionStatus_Code == "E")
                                    timelineStage.Status = StatusType.Failed;
                                else if (env.Execution.ExecutionStatus_Code == "W")
                                    timelineStage.Status = StatusType.Warning;
                                else
                                    timelineStage.Status = StatusType.Success;

                                // Release, build and execution links are added only when a build
                                // number is present. Otherwise the stage shows just its status.
                                if (!string.IsNullOrEmpty(env.Execution.Build_Number))
                                {
                                    var buildLink = CreateSecuredLink("Bld " + env.Execution.Build_Number, BuildOverviewPage.BuildUrl(env.Execution), BuildMasterSecuredTask.Applications_ViewApplication, item.Application.Application_Id);
                                    var releaseLink = CreateSecuredLink(env.Execution.Release_Name, ReleaseOverviewPage.BuildUrl(env.Execution.Application_Id, env.Execution.Release_Id.Value), BuildMasterSecuredTask.Applications_ViewApplication, item.Application.Application_Id);
                                    // Viewing the execution requires Executions_ViewExecution, while the
                                    // build and release links require Applications_ViewApplication. Any link
                                    // the user lacks permission for is rendered as plain text.
                                    var executionLink = CreateSecuredLink(WUtil.FormatUtcDateTime(env.Execution.ExecutionStart_Date, DateTimeFormat.Date_Short_Time_12Hour), ExecutionDetailsPage.BuildUrl(env.Execution.Execution_Id), BuildMasterSecuredTask.Executions_ViewExecution, item.Application.Application_Id);
                                    timelineStage.AddItems(
                                        new Li(releaseLink, " - ", buildLink),
                                        new Li(executionLink)
                                    );
                                }
                            }

                            timeline.AddItems(timelineStage);
                        }

                        // Both Divs are always added, and their Visible flags show exactly one of
                        // them: the timeline or the message.
                        table.AddRow(
                            new AhTableRow(
                                new ApplicationIcon(item.Application, ApplicationIconSize.Icon64),
                                new A(item.Application.Application_Name)
                                {
                                    Href = ApplicationOverviewPage.BuildUrl(item.Application.Application_Id)
                                },
                                new StyledTableCell(
                                    new Div(timeline) { Visible = atLeastOneStageFound },
                                    new Div("There are no executions recorded for this application.") { Class = "no-executions", Visible = !atLeastOneStageFound }
                                )
                            )
                        );
                    }

                    // A null group covers ungrouped applications and group ids not in
                    // appGroupInfo. These get an untitled box, while known groups are titled with
                    // their full parent path.
                    if (apps.Group == null)
                    {
                        content.Controls.Add(new BorderBox(table));
                    }
                    else
                    {
                        content.Controls.Add(
                            new TitledContainer(
                                apps.Group.NameWithParentGroups,
                                table,
                                new P("There are no applications with executions to display.")
                                {
                                    Visible = !atLeastOneAppFound
                                }
                            )
                        );
                    }
                }

                return content;
            }
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
        /// <summary>
        /// The base stylesheet is always included, and the dark-mode sheet is added after it, not
        /// in its place.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/allapplicationsbyenvironmentspage.cs.css"));
            if (IsDarkModeEnabled)
                this.IncludeClientResource(new StylesheetResource("/pages/allapplicationsbyenvironmentspage.cs.darkmode.css"));
        }

        /// <summary>
        /// The check is per application and task, so links in the same row can differ. Without the
        /// task, the text is emitted as literal HTML, and null text becomes an empty string.
        /// </summary>
        internal static ISimpleControl CreateSecuredLink(string text, string url, BuildMasterSecuredTask task, int applicationId)
        {
            if (WebUserContext.CanPerformTask(task, null, applicationId, null, null))
                return new A(text) { Href = url };
            else
                return new LiteralHtml(text ?? string.Empty, true);
        }
    }
}
