/*
 * Renders a filterable history of deployment executions as an HTML table. CreateChildControls
 * reads optional query-string filters and builds dropdowns for count, application, release, build,
 * stage and status. It then runs two database queries with the same filters, joins their results
 * and adds one table row per execution. Which filters appear depends on whether the page is scoped
 * to one application or is global. GetConflatedExecutionStatus turns each execution's run-state
 * and status codes into the style of its execution cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Deploy;

[CanonicalUrl("/deploys")]
[AllowGlobalAccess]
[SecuredTaskRequired(BuildMasterSecuredTask.Executions_ViewExecution)]
[ApplicationNavigationCategory(PrimaryApplicationNavigationCategory.DeploymentPlans)]
internal sealed class ListDeploysPage : BuildMasterSimplePage, IApplicationHandler, IHttpAsyncHandler
{
    /// <summary>
    /// Kept as a string because "all" means no row limit; any other value is parsed as an integer,
    /// and the limit falls back to 25 when it is missing or unparseable.
    /// </summary>
    [QueryStringArgument(IsOptional = true)] public string? Count { get; set; }
    [QueryStringArgument(IsOptional = true)] public string? BuildNumber { get; set; }
    [QueryStringArgument(IsOptional = true)] public string? ReleaseNumber { get; set; }
    [QueryStringArgument(IsOptional = true)] public string? StageName { get; set; }
    [QueryStringArgument(IsOptional = true)] public string? Status { get; set; }
    /// <summary>
    /// Numeric application id chosen in the global application dropdown; when present, it takes
    /// precedence over ApplicationId in both execution queries.
    /// </summary>
    [QueryStringArgument(IsOptional = true)] public int? Application { get; set; }

    [IdQueryStringArgument(IsOptional = true)]
    public ApplicationId ApplicationId { get; set; }

    /// <summary>
    /// Only application, release and build are put into the link, so count, stage and status
    /// filters start out unset.
    /// </summary>
    public static string BuildUrl(ApplicationId applicationId = default, string? releaseNumber = null, string? buildNumber = null)
    {
        return BuildUrlBase<ListDeploysPage>(applicationId, Arg("ReleaseNumber", releaseNumber), Arg("BuildNumber", buildNumber));
    }

    protected override void CreateChildControls()
    {
        // When the application is not in the cache the name is null, and string.Format renders it
        // as empty, giving " Deployment History".
        var currentAppName = ApplicationCache.GetApplication(ApplicationId)?.Application_Name;

        this.Title = string.Format("{0} Deployment History", currentAppName);

        var tblExecutions = new AhTable(new AhTableHeaderRow("Build", "Branch", "Pipeline (Stage)", "Execution")) { ID = "tblExecutions" };

        // The empty-valued "All" option comes first; after it come only the applications whose
        // executions the current user may view.
        var showApplications = new List<SimpleHtml.Option> { new("All", string.Empty) };
        showApplications.AddRange(
            from a in ApplicationCache.GetApplications()
            where WebUserContext.CanPerformTask(BuildMasterSecuredTask.Executions_ViewExecution, applicationId: a.Application_Id)
            select new SimpleHtml.Option(a.Application_Name, a.Application_Id.ToString())
        );
        // Preselects the Application query value so the choice persists across reloads.
        var selectApplication = new Select2(showApplications.ToArray())
        {
            SelectedValue = Application?.ToString(),
        };

        var ctrlCount = new SimpleHtml.Select(
            from n in new int[] { 25, 50, 100, 250, 500, 1000 }
            select new SimpleHtml.Option(n.ToString()),
            new SimpleHtml.Option("all", "all")
        );

        var ctrlRelease = new SimpleHtml.Select(
            new SimpleHtml.Option("any", ""),
            from r in DB.Releases_GetReleasesSlim(ApplicationId, null, null)
            select new SimpleHtml.Option(r.Release_Name, r.Release_Number)
        );

        var ctrlBuild = new SimpleHtml.Select(
            new SimpleHtml.Option("any", "")
        );

        // Builds are listed per release, so the build dropdown gets options only once a release
        // number is in the query.
        if (!String.IsNullOrEmpty(ReleaseNumber))
        {
            ctrlBuild.Items.AddRange(
                from b in DB.Builds_GetBuilds(this.ApplicationId, this.ReleaseNumber, null)
                select new SimpleHtml.Option(b.Build_Number)
            );
        }

        // Each stage of every valid pipeline is paired with its position in that pipeline, and
        // duplicate names keep their first occurrence. For example, pipelines [Build, Test, Prod]
        // and [Build, Prod] yield Build(0), Test(1), Prod(2), ordered by that index.
        var ctrlStage = new SimpleHtml.Select(
            new SimpleHtml.Option("any", ""),
            from s in PipelineCache.GetPipelinesAccessibleToApplication(this.ApplicationId).Where(p => p.Valid).SelectMany(
                        p => p.Pipeline.Stages.Select((s, i) => (name: s.Name, index: i)))
            group s by s.name into g
            select g.First() into s
            orderby s.index
            select new SimpleHtml.Option(s.name)
        );

        // The values S, W and E are the same status codes that GetConflatedExecutionStatus maps to
        // styles.
        var ctrlStatus = new SimpleHtml.Select(
            new SimpleHtml.Option("any", ""),
            new SimpleHtml.Option("normal", "S"),
            new SimpleHtml.Option("warning", "W"),
            new SimpleHtml.Option("error", "E")
        );

        // The filter keys match the query-string argument names, so a selection feeds back into
        // the matching property.
        var commandBar = new SimpleFilter(tblExecutions)
        {
            { "Count", ctrlCount }
        };

        // A global page filters by application. A single-application page filters by release and
        // stage instead.
        if (this.ApplicationId.IsGlobal)
        {
            commandBar.Add("Application", selectApplication);
        }
        else
        {
            commandBar.Add("ReleaseNumber", ctrlRelease);
            commandBar.Add("StageName", ctrlStage);
        }

        if (!string.IsNullOrEmpty(ReleaseNumber))
            commandBar.Add("BuildNumber", ctrlBuild);

        // Both queries receive the same limit separately, so Count=50 can yield up to 100 rows.
        // Stage-target executions are listed before build executions, and StageName reaches only
        // the first query.
        var executions = DB.Builds_GetStageTargetExecutions(
                Application ?? (int?)this.ApplicationId, ReleaseNumber, BuildNumber, null, StageName,
                    Count == "all" ? null : AH.ParseInt(Count).GetValueOrDefault(25), Status)
                .Cast<IBuildExecutionData>()
                .Concat(DB.Builds_GetBuildExecutions(Application ?? (int?)this.ApplicationId, ReleaseNumber, BuildNumber, null, Count == "all" ? null : AH.ParseInt(Count).GetValueOrDefault(25), Status));

        // executions is a lazy sequence, so a flag set inside the loop detects emptiness without
        // enumerating the queries twice.
        bool foundAny = false;
        foreach (var execution in executions)
        {
            // The build is looked up once per row; it may be null, which the branch cell checks
            // before showing branch and commit links.
            var dr = DB.Builds_GetBuildById(execution.Build_Id);
            foundAny = true;
            // The first cell holds a hidden application link. Every link is secured against
            // Executions_ViewExecution for the execution's own application.
            tblExecutions.AddRow(
                new AhTableCell(new ApplicationHyperlink(execution.Application_Id, true)){Visible = false},
                new AhTableCell(new BuildHyperlink(dr) { HideRelease = false, ShowApplication = this.ApplicationId.IsGlobal }.ToSecuredLink(BuildMasterSecuredTask.Executions_ViewExecution, applicationId: execution.Application_Id)),
                dr?.GitBranch_Name != null ?
                    new AhTableCell(
                        new GitBranchHyperlink(dr).ToSecuredLink(BuildMasterSecuredTask.Executions_ViewExecution, applicationId: execution.Application_Id),
                        " (",
                        new GitCommitHyperlink(dr).ToSecuredLink(BuildMasterSecuredTask.Executions_ViewExecution, applicationId: execution.Application_Id),
                        ")")
                :
                    new(),
                execution is PipelineStageTargetExecutions_Extended et
                    ? new PipelineHyperlink(PipelineCache.GetPipeline(et.Application_Id, et.Pipeline_Name), et.Application_Id, et.PipelineStage_Name)
                    : new SimpleHtml.I("none"),
                new AhTableCell(
                    new InfoBlock(
                        new SimpleHtml.A(ExecutionDetailsPage.BuildUrl(execution.Execution_Id), WUtil.FormatUtcDateTime(execution.ExecutionStart_Date))
                            .ToSecuredLink(BuildMasterSecuredTask.Executions_ViewExecution, environmentId: execution.Environment_Id ?? 0)
                    )
                    {
                        // The cell's style follows the conflated run state and status rather than
                        // the status code alone.
                        BlockType = GetConflatedExecutionStatus(execution),
                        Solid = false
                    },
                    getExecutionTime()
                )
            );

            // This local function captures the current loop's execution, so each row gets its own
            // duration text.
            LiteralHtml getExecutionTime()
            {
                var html = string.Empty;
                // Executions that have not ended show no duration.
                if (execution.ExecutionEnded_Date != null)
                {
                    var elapsed = execution.ExecutionEnded_Date.Value - execution.ExecutionStart_Date;
                    // For example, 125.5 seconds gives Floor(125.5/60)=2 and 125.5%60=5.5,
                    // rendered as " (2min, 5.50s)".
                    var seconds = elapsed.TotalMilliseconds / 1000;
                    html = $" ({Math.Floor(seconds / 60):0}min,&nbsp;{(seconds % 60):0.00}s)";
                }

                return new LiteralHtml(html, false);
            }
        }
        // When no rows were added, one message cell spans all five cells of a row.
        if (!foundAny)
        {
            tblExecutions.AddRow(new AhTableCell("There are no executions that match the search criteria.") { ColumnSpan = 5 });
        }

        this.HeadContent.Add(commandBar);

        // The banner reuses the command-bar controls, and its visibility rules mirror the choice
        // between global and single-application filters. The build filter additionally requires a
        // release number.
        var filters = new List<BannerSection>
        {
            new("Count:", ctrlCount),
            new("Application:", selectApplication){Visible=this.ApplicationId.IsGlobal},
            new("Release:", ctrlRelease){Visible=this.ApplicationId.IsNotGlobal},
            new("Build:", ctrlBuild){Visible=!string.IsNullOrEmpty(ReleaseNumber) && this.ApplicationId.IsNotGlobal},
            new("Stage:", ctrlStage){Visible=this.ApplicationId.IsNotGlobal},
            new("Status:", ctrlStatus)
        };

        // The default id gets a plain banner. A specific application gets its navigation banner
        // plus onboarding controls above the table.
        if (this.ApplicationId == default)
        {
            this.MainContent.Add(
                new BuildMasterBanner("Deployments", filters.ToArray()),
                new ContentContainer(new BorderBox(tblExecutions))
            );
        }
        else
        {
            this.MainContent.Add(
                new ApplicationNavigationBanner(this.ApplicationId, "Deployments & Executions", filters.ToArray()),
                new ContentContainer(
                    new OnboardingUtil(this, this.ApplicationId).CreateOnboardingControls(),
                    new BorderBox(tblExecutions)
                )
            );
        }
    }

    /// <summary>
    /// The order of checks matters. A canceled run state "X" wins, then a run state of "P" or null
    /// counts as in progress, and only then is the status code used; an unknown status shows as
    /// Information.
    /// </summary>
    private static InfoBlockType GetConflatedExecutionStatus(IBuildExecutionData b)
    {
        if (b.ExecutionRunState_Code == "X")
            return InfoBlockType.Canceled;

        if (b.ExecutionRunState_Code == "P" || b.ExecutionRunState_Code == null)
            return InfoBlockType.InProgress;

        return b.ExecutionStatus_Code switch
        {
            "E" => InfoBlockType.Error,
            "W" => InfoBlockType.Warning,
            "S" => InfoBlockType.Success,
            _ => InfoBlockType.Information,
        };
    }
}
