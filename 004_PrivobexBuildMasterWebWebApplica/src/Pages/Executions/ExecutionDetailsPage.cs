/*
 * Renders the details page for one execution: a summary table, a navigation banner chosen by the
 * execution's mode code, an expandable tree of log scopes, and buttons for the log text.
 * CreateChildControls drives the render. It sets the title, calls AddBreadcrumb and builds the
 * summary through GetContentContainer, which also adds the related-execution tabs. It then either
 * stops with a scheduled-execution notice or builds the tree with CreateLogTree and renders it
 * through RenderLogTree. Scopes whose entries are not loaded up front can be fetched later through
 * the GetLogEntries URL handed to the page script. Every instance method reads ExecutionInfo,
 * which must be non-null before AddBreadcrumb and GetContentContainer run.
 */
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Privobex.BuildMaster.Pipelines;
using Privobex.Diagnostics;
using Privobex.Extensibility;
using Privobex.Extensibility.RaftRepositories;
using Privobex.IO;
using Privobex.Security;
using Privobex.UPack;
using static Privobex.PrivobexLib.Util;
using static Privobex.BuildMaster.Web.WebApplication.Pages.Executions.ExecutionDetailsPageBase;
using static Privobex.BuildMaster.Web.WebApplication.Pages.Executions.ExecutionDetailsPageBase.LogTree;
using Tables = Privobex.BuildMaster.Data.Tables;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Executions
{
    [CanonicalUrl("/executions/execution-details")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Executions_ViewExecution)]
    internal sealed partial class ExecutionDetailsPage: ExecutionDetailsPageBase,
        ISecuredByApplicationShim, ISecuredByEnvironment
    {
        public static string BuildUrl(int executionId, bool? noAutoRedirect = null) => HttpArgumentProvider.BuildUrl<ExecutionDetailsPage>(Arg("ExecutionId", executionId), Arg("NoAutoRedirect", noAutoRedirect));

        /// <summary>
        /// Returns null while ExecutionInfo is not loaded, as does EnvironmentId below; both are
        /// exposed alongside the application and environment security interfaces the class
        /// declares.
        /// </summary>
        public int? ApplicationId => ExecutionInfo?.ApplicationId;

        public int? EnvironmentId => ExecutionInfo?.EnvironmentId;

        /// <summary>
        /// CreateChildControls treats a null result from this method as a missing execution and
        /// answers 404.
        /// </summary>
        public override BuildMasterExecutionInfo? GetExecutionInfo()
        {
            var executionInfo = DB.Executions_GetExecution(ExecutionId);

            return BuildMasterExecutionInfo.Create(executionInfo, DB.Context.Default);
        }
        public override void AddBreadcrumb()
        {

            // At most one of these five lookups runs, chosen by ModeCode, and the others stay
            // null, so the null checks below act as the mode switch. The ! operators rely on
            // CreateChildControls having rejected a null ExecutionInfo first.
            var buildExecution = this.ExecutionInfo!.ModeCode == "B" ? DB.Builds_GetPipelineStageTargetExecution(this.ExecutionId) : null;
            var dcsExecution = this.ExecutionInfo!.ModeCode == "D" ? DB.DatabaseChangeScripts_GetExecution(this.ExecutionId) : null;
            var manualExecution = this.ExecutionInfo!.ModeCode == "M" ? DB.Executions_GetManualExecution(this.ExecutionId) : null;
            var deployExecution = this.ExecutionInfo!.ModeCode == "S" ? DB.Executions_GetPipelineStageDeploymentExecution(this.ExecutionId) : null;
            var infraExecution = this.ExecutionInfo!.ModeCode == "H" ? DB.Executions_GetBuildExecution(this.ExecutionId) : null;

            // Falls back from the execution's own application to the deployment or infraExecution
            // row; for example, a null ApplicationId and a mode "S" row with Application_Id 7 give
            // appId 7.
            int? appId = this.ExecutionInfo!.ApplicationId ?? deployExecution?.Application_Id ?? infraExecution?.Application_Id;

            if (buildExecution != null || deployExecution != null || infraExecution != null)
            {
                var app = ApplicationCache.GetApplication(appId);
                // Takes the build number from whichever row exists; build 12 in release "1.4" ends
                // up as "1.4 (Build 12)".
                string title = $"Build " + (buildExecution?.Build_Number ?? deployExecution?.Build_Number ?? infraExecution?.Build_Number);
                int? releaseId = buildExecution?.Release_Id ?? deployExecution?.Release_Id ?? infraExecution?.Release_Id;
                if (releaseId.HasValue)
                    title = (buildExecution?.Release_Name ?? deployExecution?.Release_Name ?? infraExecution?.Release_Name) + $" ({title})";
                // Only modes "B" and "S" name a target stage; mode "H" leaves toStage null, so its
                // title has no "to" clause.
                string? toStage = this.ExecutionInfo!.ModeCode switch
                {
                    "B" => buildExecution!.PipelineStage_Name,
                    "S" => deployExecution!.PipelineStage_Name,
                    _ => null
                };

                ApplicationNavigationBanner banner;
                if (buildExecution is not null)
                {
                    // For a build row with a target index, appends the pipeline's description of
                    // that target to the stage name. A missing pipeline or an undescribable target
                    // leaves the stage name as it is.
                    if (buildExecution.PipelineStageTarget_Index.HasValue)
                    {
                        string? targetText = new BuildModel(buildExecution.Build_Id, default)
                            .Pipeline
                            ?.TryDescribeTarget(buildExecution.PipelineStage_Name, buildExecution.PipelineStageTarget_Index.Value);
                        if (targetText != null)
                            toStage += $" ({targetText})";
                    }
                    // The banner receives this.Title before it is rewritten below, so it carries
                    // the PageTitle value set in CreateChildControls.
                    banner = new ApplicationNavigationBanner(buildExecution.Application_Id.Value, this.Title, buildExecution);
                }
                else if (deployExecution is not null)
                    banner = new ApplicationNavigationBanner(deployExecution.Application_Id.Value, this.Title, deployExecution);
                else
                    banner = new ApplicationNavigationBanner(infraExecution!.Application_Id.Value, this.Title, infraExecution);

                // With app "Web", title "1.4 (Build 12)" and stage "Prod", the result is "Web 1.4
                // (Build 12) to Prod", followed by the formatted start date in parentheses.
                if (!string.IsNullOrEmpty(toStage))
                    this.Title = $"{app.Application_Name} {title} to {toStage}";
                else
                    this.Title = $"{app.Application_Name} {title}";
                this.Title += $" ({WUtil.FormatUtcDateTime(this.ExecutionInfo.StartDate)})";
                this.MainContent.Add(banner);
            }
            else if (dcsExecution != null)
            {
                // Database change script executions get a banner labelled with the execution
                // number and keep the page title unchanged.
                this.MainContent.Add(new ApplicationNavigationBanner(dcsExecution.Application_Id.Value, $"Execution #{dcsExecution.Execution_Id}", dcsExecution));
            }
            else if (manualExecution != null)
            {
                this.MainContent.Add(new BreadcrumbBanner(manualExecution));
            }
            else if (appId != null)
            {
                // Any other mode with a known application gets a banner labelled with the relative
                // creation time; with no application, no banner is added.
                this.MainContent.Add(new ApplicationNavigationBanner(appId.Value, WUtil.FormatUtcDateTime(this.ExecutionInfo.CreatedOnDate, DateTimeFormat.RelativeShort)));
            }
        }

        /// <summary>
        /// Ajax endpoint for one scope's entries, addressed by execution ID and scope sequence. The
        /// privilege check happens inside the method, after the execution is loaded, because it
        /// needs that execution's application and environment.
        /// </summary>
        [AjaxMethod]
        [ForceManualTaskValidation]
        private static async Task<object> GetLogEntries(int executionId, int scopeSequence)
        {
            // An unknown ID becomes a 404 before any privilege check runs.
            var execution = await DB.Executions_GetExecutionAsync(executionId)
                ?? throw new HttpException(404, "Invalid execution ID.");
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Executions_ViewExecution, null, execution.Application_Id, execution.Environment_Id, null);
            // Without Executions_ViewDebugLogs, debug entries are filtered out, which is why some groups may
            // appear empty.
            bool viewDebugLogs = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Executions_ViewDebugLogs, null, execution.Application_Id, execution.Environment_Id, null);
            // Passes no level argument, unlike the level-20 bulk fetch in CreateLogTree; debug
            // entries are included only when the user holds the debug-log task.
            var entries = await DB.Executions_GetLogEntriesAsync(executionId, scopeSequence, null, viewDebugLogs);
            // Uses the same entry shape that CreateLogTree uses for preloaded entries.
            return entries.Select(e => new ScopedExecutionLogEntryData(e));
        }

        /// <summary>
        /// The order matters: the title must be set before AddBreadcrumb reads and rewrites it, and
        /// the container must exist before notices and the log list are appended to it.
        /// </summary>
        protected override void CreateChildControls()
        {
            // Every later ! on ExecutionInfo in this class relies on this check.
            if (this.ExecutionInfo == null)
                throw new HttpException(404, $"Execution ID #{this.ExecutionId} was not found.");

            this.Title = this.ExecutionInfo.PageTitle;
            this.AddBreadcrumb();

            var container = this.GetContentContainer();
            this.MainContent.Add(container);

            // Both controls are inserted at index 0, so the onboarding controls end up above the
            // build tabs, which sit above the related tabs and the details box.
            if (this.ExecutionInfo.BuildId.HasValue)
            {
                container.Controls.Insert(0, new BuildPageTabs(this));
                container.Controls.Insert(0, new OnboardingUtil(this, (ApplicationId)this.ExecutionInfo.ApplicationId).CreateOnboardingControls());
            }

            if (!this.ExecutionInfo.CanViewDebugLogs)
            {
                container.Controls.Add(InfoBox.Info(
                    new P("Your account is not authorized to view debug logs in this context, therefore certain groups' log entries may appear empty.")
                ));
            }

            if (this.ExecutionInfo.RunStateCode == "P")
            {
                // A pending run counts as scheduled only when its start time is more than one
                // second in the future. The same test is repeated in GetContentContainer for the
                // start-date label.
                var time = (this.ExecutionInfo.StartDate - DateTime.UtcNow);
                // For example, a start 30 seconds ahead shows the notice; a start half a second
                // ahead or in the past falls through to the log tree.
                if (time > TimeSpan.FromSeconds(1))
                {
                    container.Controls.Add(
                        InfoBox.Info(
                            new P("This execution is scheduled to occur in the future."),
                            new ActionButtonContainer(new ButtonLink(Ajax.GetUrl(ExecutionInProgressPage.CancelExecution) + "?executionId=" + this.ExecutionId, "Cancel Scheduled Execution"))
                            {
                                // The cancel button is rendered hidden unless the user can cancel
                                // this execution.
                                Visible = this.ExecutionInfo.CanCancel
                            }
                        )
                    );

                    // Returning here skips both the log tree and the log-text buttons.
                    return;
                }
            }

            // Null when the execution has no root scope; in that case no list or init script is
            // rendered, but the log buttons still are.
            var tree = this.CreateLogTree();

            // Produces one list item for each child of the tree's root node; each item renders its
            // own subtree recursively.
            var items = tree?.root.children.Select(RenderLogTree).ToArray();
            if (items != null)
            {
                // The init script goes into the first item only, so it is emitted once. An empty
                // tree yields no first item and no script.
                items.FirstOrDefault()?.Controls.Insert(0, new JavascriptBlock(
                    "BmOtterScriptExecutionDetailsPage.Init(" + JavaScript.ToJson(new
                    {
                        executionId = this.ExecutionId,
                        logEntriesUrl = Ajax.GetUrl(new Func<int, int, Task<object>>(GetLogEntries))
                    }) + ");"
                ));

                container.Controls.Add(new BorderBox(
                    new Ul(items) { Class = "execution-details-list" }
                ));
            }

            // Both buttons request the log at Debug level; the download button adds a true
            // argument to the URL call.
            container.Controls.Add(
                new ActionButtonContainer(
                    new ButtonLink(ExecutionLogHandler.BuildUrl(this.ExecutionId, MessageLevel.Debug), "View Log Text")
                    {
                        Target = "_blank",
                        Color = ButtonColor.LightBlue
                    },
                    new ButtonLink(ExecutionLogHandler.BuildUrl(this.ExecutionId, MessageLevel.Debug, true), "Download Full Log")
                    {
                        Color = ButtonColor.LightBlue
                    }
                )
            );
        }

        /// <summary>
        /// Adds a table row only for fields that have values, except the start date, which is
        /// always shown. The related tabs are placed above the titled details box.
        /// </summary>
        private ContentContainer GetContentContainer()
        {
            // Fetched up front and used only for the unit-test row at the end.
            var results = DB.BuildTestResults_GetTestResults(this.ExecutionId);

            var table = new StyledTable();

            if (!string.IsNullOrEmpty(this.ExecutionInfo!.EnvironmentName))
                table.Rows.Add(new StyledTableRow("Environment:", this.ExecutionInfo.EnvironmentName));

            // The server name becomes a link only when a server URL is set.
            if (!string.IsNullOrEmpty(this.ExecutionInfo.ServerName))
                table.Rows.Add(new StyledTableRow(
                    "Server:",
                    string.IsNullOrEmpty(this.ExecutionInfo.ServerUrl) ? this.ExecutionInfo.ServerName : new A(this.ExecutionInfo.ServerUrl, this.ExecutionInfo.ServerName)
                ));

            if (!string.IsNullOrEmpty(this.ExecutionInfo.PlanName))
            {
                RaftItemLoadResults? item = null;
#pragma warning disable BMVSTA001
                // Parses the plan name as an OtterScript item of this application. If it parses
                // and the item exists, the row links to it; otherwise the raw name is shown.
                RaftItemId? itemId = RaftItemId.TryParse(RaftItemType.OtterScript, this.ExecutionInfo.ApplicationId, this.ExecutionInfo.PlanName);
#pragma warning restore BMVSTA001
                if (itemId != null)
                    item = RaftItems.GetItem(itemId);
                if (item != null && item.Exists)
                {
                    table.Rows.Add(new StyledTableRow(
                        "Script:",
                        new OtterScriptHyperlink(item)
                    ));
                }
                else
                {
                    table.Rows.Add(new StyledTableRow(
                        "Script:",
                        this.ExecutionInfo.PlanName
                    ));
                }
            }

            if (this.ExecutionInfo.PipelineName != null)
            {
                // Unlike the script row, a pipeline name that fails to parse adds no row at all.
                var pipelineId = RaftItemId.TryParse(RaftItemType.Pipeline, this.ExecutionInfo.ApplicationId, this.ExecutionInfo.PipelineName);
                if (pipelineId != null)
                {
                    table.Rows.Add(new StyledTableRow(
                        "Pipeline:",
                        new StyledTableCell(
                            new PipelineHyperlink(pipelineId),
                            new LiteralHtml(" (<i>", false),
                            this.ExecutionInfo.PipelineStageName, new LiteralHtml("</i>)", false)
                        )
                    ));
                }
            }

            if (!string.IsNullOrEmpty(this.ExecutionInfo.RepositoryMonitorName))
                table.Rows.Add(new StyledTableRow("Repository Monitor:", this.ExecutionInfo.RepositoryMonitorName));

            if (!string.IsNullOrEmpty(this.ExecutionInfo.CreatedByUserName))
                table.Rows.Add(new StyledTableRow("Created:", WUtil.FormatFriendlyUserActionTime(this.ExecutionInfo.CreatedByUserName, this.ExecutionInfo.CreatedOnDate, default)));

            // Repeats the test from CreateChildControls so the label agrees with the scheduled
            // notice.
            var isScheduled = this.ExecutionInfo.RunStateCode == "P"
                && (this.ExecutionInfo.StartDate - DateTime.UtcNow) > TimeSpan.FromSeconds(1);
            // The elapsed span shows only while EndDate is null and the run is not scheduled; a
            // start at 10:00 viewed at 10:05 gives a five-minute span.
            table.Rows.Add(
                new StyledTableRow(
                    isScheduled ? "Will start:" : "Start date:",
                    new StyledTableCell(
                        WUtil.FormatUtcDateTime(this.ExecutionInfo.StartDate),
                        new Span("(", FormatTimeSpan((this.ExecutionInfo.EndDate ?? DateTime.UtcNow) - this.ExecutionInfo.StartDate), " elapsed)") { Visible = this.ExecutionInfo.EndDate == null && !isScheduled }
                    )
                )
            );

            if (!string.IsNullOrEmpty(this.ExecutionInfo.CanceledByUserName))
                table.Rows.Add(new StyledTableRow("Canceled:", WUtil.FormatFriendlyUserActionTime(this.ExecutionInfo.CanceledByUserName, this.ExecutionInfo.CanceledOnDate, default)));

            // The duration is EndDate minus StartDate; 10:00 to 10:07 gives seven minutes.
            if (this.ExecutionInfo.EndDate != null)
                table.Rows.Add(new StyledTableRow("Completed date:", new StyledTableCell(WUtil.FormatUtcDateTime(this.ExecutionInfo.EndDate), " (", FormatTimeSpan((this.ExecutionInfo.EndDate ?? DateTime.UtcNow) - this.ExecutionInfo.StartDate), ")")));

            // The drift row appears only when drift detection produced a value.
            if (this.ExecutionInfo.DriftDetected.HasValue)
                table.Rows.Add(new StyledTableRow("Drift:", this.ExecutionInfo.DriftDetected.Value ? InfoBlock.Drifted("Drift was detected for this execution") : InfoBlock.Success("No drift was detected during this execution")));

            // Only run states "C", "P" and "X" get a status row. Under "C", any status code other
            // than "S", "E" or "W" shows as "Unknown".
            if (this.ExecutionInfo.RunStateCode == "C")
            {
                var value = new SimplePageControl(this.ExecutionInfo.StatusCode switch
                {
                    "S" => InfoBlock.Success("Succeeded"),
                    "E" => InfoBlock.Error("Failed"),
                    "W" => InfoBlock.Warning("Succeeded with warnings"),
                    _ => "Unknown"
                }
                );

                // The override link uses the task check without application or environment
                // arguments, unlike the view checks in GetLogEntries.
                if (WebUserContext.CanPerformTask(BuildMasterSecuredTask.Executions_ManageExecution))
                {
                    value.Controls.Add(
                        " [",
                        new A(Pages.Applications.Executions.EditExecutionStatusPage.BuildUrl(this.ExecutionId), "override").ToModalLink(),
                        "]"
                    );
                }

                table.Rows.Add(new StyledTableRow("Status:", value));
            }
            else if (this.ExecutionInfo.RunStateCode == "P")
            {
                table.Rows.Add(new StyledTableRow("Status:", InfoBlock.Pending("Pending")));
            }
            else if (this.ExecutionInfo.RunStateCode == "X")
            {
                table.Rows.Add(new StyledTableRow("Status:", InfoBlock.Executing("Executing")));
            }

            if (results != null && results.Count > 0)
            {
                // Counts results with status code "P" as passed. The block shows success only when
                // every result passed; 8 of 10 shows "8 passed (out of 10)" as a failure.
                var count = results.Count(t => t.TestStatus_Code == "P");
                table.Rows.Add(new StyledTableRow("Unit Test Results:", new InfoBlock(new A(TestResultsPage.BuildUrl(this.ExecutionId), $"{count} passed (out of {results.Count})")) { BlockType = results.Count == count ? InfoBlockType.Success : InfoBlockType.Failure, Solid = false }));
            }

            return new ContentContainer(
                this.GetRelatedTabs(),
                new TitledContainer(
                    "Execution Details",
                    table
                )
            );
        }

        /// <summary>
        /// Builds one list item per scope: a heading with the name and duration, an entry
        /// container, and a nested list of child scopes built by recursion. An empty name shows as
        /// "Execution Logs".
        /// </summary>
        private static Li RenderLogTree(LogTreeNode node)
        {
            // A scope with null entries gets an empty container. Each entry becomes a span
            // followed by a line break, with the ID S<scope>.<seq>, so entry 5 of scope 3 is S3.5.
            object getEntries() =>
                node.data.entries is null
                    ? new LiteralHtml(string.Empty)
                    : new Div(
                        new Pre(
                            from e in node.data.entries
                            from x in new Element[] { new Span(e.text) { Class = e.cssClass, ID = $"S{e.scopeSeq}.{e.seq}" }, new Element("br") }
                            select x
                        )
                    ) { Class = "log-entry-container" };
            var li = new Li(
                new H1(
                    new Span(AH.CoalesceString(node.data.name, "Execution Logs")) { Class = node.data.imgCssClass },
                    new Span(FormatTimeSpan(node.data.end - node.data.start)) { Class = "duration " + node.data.imgCssClass }
                ) { Class = "expandable" },
                new Div(getEntries()) { Class = "template-container" },
                new Div(
                    new Ul(node.children.Select(RenderLogTree))
                )
            )
            {
                // The item ID and the data-scopeseq attribute both carry the scope sequence, the
                // same value GetLogEntries takes as scopeSequence.
                ID = "S" + node.data.seq,
                Class = node.data.initiallyCollapsed ? "collapsed" : null,
            };
            li.Attributes.Add("data-scopeseq", node.data.seq.ToString());

            return li;
        }

        /// <summary>
        /// Returns null when there is no root scope; otherwise it returns a tree of all scopes
        /// grouped by parent sequence. Along with the scopes, it loads the entries the tree shows
        /// without further requests.
        /// </summary>
        private LogTree? CreateLogTree()
        {
            // Collects scopes on the path to entries at level 20 or higher, plus the root; it is
            // passed to every ScopedExecutionLogData.
            ISet<int> forcedExpandedScopes = new HashSet<int>();
            // The context is disposed when this block ends, which is possible because the scopes,
            // entries and lookups are all materialized before the return.
            using (var db = new DB.Context())
            {
                //get all scopes
                var allScopes = db.Executions_GetExecutionLogScopes(this.ExecutionId).ToList();
                //get root scope
                var rootScope = allScopes.OrderBy(s => s.Scope_Sequence).FirstOrDefault(s => !s.Parent_Scope_Sequence.HasValue);
                if (rootScope == null)
                    return null;

                // The root scope's entries are fetched with no level argument.
                var entries = db.Executions_GetLogEntries(this.ExecutionId, rootScope.Scope_Sequence, null, this.ExecutionInfo!.CanViewDebugLogs).ToList();

                //if root scope has no name and no entries, use its only child scope when that one is unnamed too
                if ((rootScope.Scope_Name?.Length ?? 0) == 0 && entries.Count == 0)
                {
                    // OneOrDefault yields null for zero children or for several, so the collapse
                    // happens only when there is exactly one child. For example, an unnamed, empty
                    // root 1 whose only child 2 is unnamed makes scope 2 the root.
                    var onlyChild = OneOrDefault(allScopes.Where(s => s.Parent_Scope_Sequence == rootScope.Scope_Sequence));
                    if (onlyChild != null && (onlyChild.Scope_Name?.Length ?? 0) == 0)
                    {
                        // Removing the old root and clearing the child's parent makes the child a
                        // top-level scope; its own entries replace the empty list.
                        allScopes.Remove(rootScope);
                        onlyChild.Parent_Scope_Sequence = null;
                        rootScope = onlyChild;
                        entries = db.Executions_GetLogEntries(this.ExecutionId, onlyChild.Scope_Sequence, null, this.ExecutionInfo!.CanViewDebugLogs).ToList();
                    }
                }

                // Adds entries from every other scope, fetched with a level argument of 20. The
                // root's entries are excluded because they are already loaded, which prevents
                // duplicates.
                entries.AddRange(db.Executions_GetLogEntries(this.ExecutionId, null, 20, this.ExecutionInfo!.CanViewDebugLogs).Where(e => e.Scope_Sequence != rootScope.Scope_Sequence));
                forcedExpandedScopes.Add(rootScope.Scope_Sequence);
                foreach (var scope in allScopes)
                {
                    // For each scope whose highest entry level is 20 or more, walks up its
                    // ancestors. Each ancestor that has a parent and is not yet forced gets its
                    // filtered entries replaced with the full set. For scope 5 under 3 under root
                    // 1, scope 3 is reloaded, and both 3 and 1 are marked.
                    if (scope.HighestLogEntry_Level >= 20)
                    {
                        int? currentId = scope.Parent_Scope_Sequence;
                        while (currentId.HasValue)
                        {
                            // First throws if a parent sequence is missing from allScopes; the
                            // collapse above does not trigger this because the removed root's sole
                            // child no longer points to it.
                            var s = allScopes.First(s => s.Scope_Sequence == currentId);
                            if (s.Parent_Scope_Sequence != null && !forcedExpandedScopes.Contains(currentId.Value))
                            {
                                entries.RemoveAll(e => e.Scope_Sequence == currentId);
                                entries.AddRange(db.Executions_GetLogEntries(ExecutionId, currentId, null, ExecutionInfo!.CanViewDebugLogs));
                            }
                            // Marking the scope here also keeps an ancestor shared by several such
                            // scopes from being reloaded twice.
                            forcedExpandedScopes.Add(currentId.Value);
                            currentId = s.Parent_Scope_Sequence;
                        }
                    }
                }

                // Grouped by scope sequence; a scope with no loaded entries gets an empty group
                // from the lookup.
                var warningLogsByScope = entries
                       .Select(e => new ScopedExecutionLogEntryData(e))
                       .ToLookup(e => e.scopeSeq);

                return new LogTree(
                    allScopes
                    .Select(s => new ScopedExecutionLogData(s, warningLogsByScope[s.Scope_Sequence], forcedExpandedScopes))
                    .ToLookup(s => s.parentSeq)
                );
            }
        }
        private object GetRelatedTabs()
        {
            // Fewer than two rows means there is nothing to switch between, so an empty literal
            // replaces the tabs.
            var related = DB.Executions_GetExecutionAndRelated(this.ExecutionId);
            if (related.Count < 2)
                return new LiteralHtml();

            // Mode "S" rows are titled by stage. Other rows use the one-based target index and
            // plan, so index 0 with plan "deploy" gives "Target: 1. deploy".
            static string getTitle(Tables.Executions_Related e)
            {
                if (e.ExecutionMode_Code == "S")
                    return $"Stage: {e.PipelineStage_Name}";
                return $"Target: {e.PipelineStageTarget_Index + 1}. {e.Plan_Name}";
            }

            // Mode "S" rows sort first, then by execution ID. Each link carries noAutoRedirect
            // true, and the tab for the current execution is flagged through the third argument.
            return new UnderlinedTabs(
                from r in related
                orderby r.ExecutionMode_Code == "S" descending,
                r.Execution_Id
                select new Tab(
                    getTitle(r),
                    BuildUrl(r.Execution_Id, true),
                    r.Execution_Id == this.ExecutionId
                )
            );
        }

        /// <summary>
        /// Returns the sole element, or default when the source has zero or several elements. The
        /// whole source is always enumerated, with no early exit after a second item.
        /// </summary>
        private static T? OneOrDefault<T>(IEnumerable<T> source)
        {
            int i = 0;
            T value = default;
            foreach (var item in source)
            {
                i++;
                value = item;
            }

            if (i != 1)
                return default;

            return value;
        }

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource<StylesheetResource>("pages/executions/executiondetailspage.css");
            this.IncludeClientResource<JavascriptResource>("pages/executions/executiondetailspage.js");
            // The dark-mode stylesheet is added on top of the base stylesheet rather than
            // replacing it.
            if (this.IsDarkModeEnabled)
            {
                this.IncludeClientResource<StylesheetResource>("pages/executions/executiondetailspage.darkmode.css");
            }
        }
    }
}
