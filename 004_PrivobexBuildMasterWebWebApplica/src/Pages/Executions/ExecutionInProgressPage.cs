/*
 * Shows a live page for one execution and its related executions, and serves the Ajax calls that
 * keep that page current. The execution rows are loaded once per page instance through a lazy
 * query. The page title, banner, permissions and redirect target all come from the matching row's
 * mode code. The first render packs a snapshot from GetUpdateData into the Knockout container's
 * input; after that the client polls GetProgress, which builds the same snapshot shape and also
 * checks privileges. CancelExecution looks up the execution, checks privileges, cancels and
 * commits inside one transaction, then redirects.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.GeneralExecutions;
using Privobex.BuildMaster.Pipelines;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.BuildMaster.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Web.Handlers;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Resources;
using Privobex.BuildMaster.Applications.ImportExport;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Security;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Executions
{
    [CanonicalUrl("/executions/execution-in-progress")]
    internal sealed class ExecutionInProgressPage : BuildMasterSimplePage, ISecuredByApplicationShim, ISecuredByEnvironment, IPrivilegesValidator
    {
        /// <summary>
        /// Holds the execution plus its related rows. The lambda reads ExecutionId when it first
        /// runs, not when the page is constructed, so the constructor does no database work.
        /// </summary>
        private readonly Lazy<System.Collections.Generic.IList<Executions_Related>> getExecutions;

        public ExecutionInProgressPage()
        {
            getExecutions = new(() => DB.Executions_GetExecutionAndRelated(ExecutionId));
        }

        [QueryStringArgument]
        public int ExecutionId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string RedirectUrl { get; set; }

        /// <summary>
        /// Picks the row whose id matches from the related list and yields null when none does,
        /// which CreateChildControlsAsync turns into a 404. Each access re-scans the cached list
        /// rather than querying again.
        /// </summary>
        private Executions_Related Execution => getExecutions.Value.FirstOrDefault(e => e.Execution_Id == this.ExecutionId);

        /// <summary>
        /// Both security properties read from the same cached row.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.Execution.Application_Id;
        int? ISecuredByEnvironment.EnvironmentId => this.Execution.Environment_Id;

        /// <summary>
        /// Produces the canonical URL with both query-string arguments. GetKnockoutContainerInput
        /// uses the redirect only if IsLocalUrl accepts it.
        /// </summary>
        public static string BuildUrl(int executionId, string redirectUrl = null)
        {
            return HttpArgumentProvider.BuildUrl<ExecutionInProgressPage>(
                Arg("ExecutionId", executionId),
                Arg("RedirectUrl", redirectUrl)
            );
        }

        protected override void IncludePageClientResources()
        {
            base.IncludePageClientResources();

            this.IncludeClientResources(
                WebResources.Uninclused.jquery_cookie,
                PrivobexLibWebCR.jqui_core,
                PrivobexLibWebCR.AH
            );
        }

        protected override async System.Threading.Tasks.Task CreateChildControlsAsync()
        {
            Executions_Related exec = this.Execution ?? throw new HttpException(404, $"Execution ID #{this.ExecutionId} was not found.");

            // Duration makes the gap absolute, so the check fires when Start_Date lies more than
            // 10 seconds in the past or in the future. For example, a run-state "P" row that
            // started 30 seconds ago sends the user to the details page. The early return means no
            // controls are built.
            if (this.Execution.ExecutionRunState_Code == "P" && (exec.Start_Date - DateTime.UtcNow).Duration() > TimeSpan.FromSeconds(10))
            {
                Context.Response.Redirect(ExecutionDetailsPage.BuildUrl(this.ExecutionId));
                return;
            }

            // Executions tied to an application get that application's banner, stamped with the
            // creation time; the rest get the administration breadcrumb.
            if (this.Execution.Application_Id.HasValue)
            {
                base.MainContent.Add(new ApplicationNavigationBanner(this.Execution.Application_Id.Value, WUtil.FormatUtcDateTime(exec.CreatedOn_Date, DateTimeFormat.Long), exec));
            }
            else
            {
                base.MainContent.Add(
                    new BreadcrumbBanner
                    {
                        { "Administration", AdministrationOverviewPage.BuildUrl() },
                        { "Executions", ListExecutionsPage.BuildUrl() },
                        this.Title
                    }
                );
            }

            // The title depends on the mode. For S or B, application "App", release "R1", build 5
            // and stage "Prod" give "App R1 (Build 5) to Prod"; without a release the title is
            // "App Build 5 to Prod".
            if (exec.ExecutionMode_Code == "S" || exec.ExecutionMode_Code == "B")
            {
                string pipelineInfo = $"Build {exec.Build_Number}";
                if (exec.Release_Id != null)
                    pipelineInfo = $"{exec.Release_Name} ({pipelineInfo})";
                string stageInfo = exec.PipelineStage_Name;

                // Only mode B adds the pipeline's description of the stage target, giving "Prod
                // (description)". Mode B rows must carry Build_Id and PipelineStageTarget_Index,
                // because .Value throws on null. If there is no pipeline or no description, the
                // bare stage name stays.
                if (exec.ExecutionMode_Code == "B")
                {
                    string targetDescription = new BuildModel(exec.Build_Id.Value).Pipeline?.TryDescribeTarget(exec.PipelineStage_Name, exec.PipelineStageTarget_Index.Value);
                    if (targetDescription != null)
                        stageInfo = $"{stageInfo} ({targetDescription})";
                }

                this.Title = $"{exec.Application_Name} {pipelineInfo} to {stageInfo}";
            }
            else if (exec.ExecutionMode_Code == "D")
            {
                this.Title = "Change Script Execution Status for " + exec.Application_Name;
            }
            else
            {
                this.Title = "Execution #" + this.ExecutionId;
            }

            // The error box is always built, but it shows only when config does not suppress the
            // service warning and the service reports Stopped. The status call runs on every
            // render.
            this.MainContent.Add(
                new ContentContainer(
                    new InfoBox(
                        InfoBoxType.Error,
                        new Div(
                            "No executions can occur when the BuildMaster service is not running. Visit the ",
                            WebUserContext.CanPerformTask(BuildMasterSecuredTask.Admin_ConfigureBuildMaster) ? new A(AdministrationOverviewPage.BuildUrl(), "administration section") : new Span("administration section"),
                            " to start the service.",
                            new P("Refresh this page to hide this message once the service is started.")
                        )
                    )
                    {
                        Visible = !BuildMasterConfig.Web.IgnoreServiceWarning && (await BuildMasterServiceMessenger.GetStatusAsync()).Status == ExtendedServiceStatus.Stopped
                    },
                    new KnockoutContainer(this)
                    {
                        EntryPoint = "ExecutionInProgressPage.Init",
                        InputArguments = await GetKnockoutContainerInput(),
                        AdditionalDependencies = { PrivobexLibWebCR.knockout_modal }
                    }
                )
            );
        }

        private async System.Threading.Tasks.Task<PageInputData> GetKnockoutContainerInput()
        {
            var exec = this.Execution;

            // A redirect argument is kept only when it is non-empty and local; otherwise the
            // mode-based target is used.
            string redirectUrl = null;
            if (!string.IsNullOrEmpty(this.RedirectUrl) && IsLocalUrl(this.RedirectUrl))
                redirectUrl = this.RedirectUrl;
            redirectUrl ??= BuildRedirectUrl(exec);

            bool canCancel = false;
            if (exec.ExecutionMode_Code == "B" || exec.ExecutionMode_Code == "S"
             || exec.ExecutionMode_Code == "H" || exec.ExecutionMode_Code == "T")
            {
                // For B, H and S this repeats the target BuildRedirectUrl already tried, so it
                // adds a new fallback only for mode T. Cancel is offered only for these four
                // modes.
                redirectUrl ??= BuildOverviewPage.BuildUrl(exec);
                canCancel = CanCancel(exec);
            }

            // The first snapshot starts at log sequence 0 with debug entries included, and it
            // skips the privilege check that the Ajax path performs.
            var update = await GetUpdateData(exec.Execution_Id, 0, true, false).ConfigureAwait(false);
            // RedirectUrl here comes from the page's own computation above, not from
            // update.RedirectUrl. CanShowDebug is scoped to the execution's application and
            // environment.
            var input = new PageInputData
            {
                InitialExecutionId = this.ExecutionId,
                UpdateUrl = Ajax.GetUrl(GetProgress),
                RedirectUrl = redirectUrl,
                CanShowDebug = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Executions_ViewDebugLogs, applicationId: exec.Application_Id, environmentId: exec.Environment_Id),
                Executions = update.Executions,
                ExecutionsEnded = update.ExecutionsEnded,
                ServiceError = update.ServiceError,
            };
            return input;
        }

        [AjaxMethod]
        [WriteExceptionsAsText]
        private static async System.Threading.Tasks.Task<object> GetProgress(int executionId, int nextLogSequence, bool showDebug)
        {
            return await GetUpdateData(executionId, nextLogSequence, showDebug, true);
        }

        [AjaxMethod]
        internal static async System.Threading.Tasks.Task CancelExecution(AhHttpContext context)
        {
            // int.Parse throws if the executionId argument is missing or not numeric.
            int executionId = int.Parse(context.Request.QueryString["executionId"]);

            using var db = new DB.Context();
            // Lookup, privilege check and cancel share one transaction, which is committed only
            // after the cancel call returns.
            db.BeginTransaction();

            var executions = await db.Executions_GetExecutionAndRelatedAsync(executionId);
            var exec = executions.FirstOrDefault(e => e.Execution_Id == executionId);
            // A missing or already-canceled execution returns without cancelling, committing or
            // redirecting.
            if (exec == null || exec.CanceledOn_Date != null)
                return;

            // Modes B, S and T need ManageExecution scoped to the execution's application and
            // environment; every other mode needs Admin_ConfigureBuildMaster. Validation runs
            // before the cancel call.
            if (exec.ExecutionMode_Code == "B")
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Executions_ManageExecution, applicationId: exec.Application_Id, environmentId: exec.Environment_Id);
            else if (exec.ExecutionMode_Code == "S")
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Executions_ManageExecution, applicationId: exec.Application_Id, environmentId: exec.Environment_Id);
            else if (exec.ExecutionMode_Code == "T")
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Executions_ManageExecution, applicationId: exec.Application_Id, environmentId: exec.Environment_Id);
            else
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Admin_ConfigureBuildMaster);

            await db.Executions_CancelExecutionAsync(executionId);
            db.CommitTransaction();

            // B and S go back to the build overview; other modes reload this page for the same id.
            if (exec.ExecutionMode_Code == "B" || exec.ExecutionMode_Code == "S")
                context.Response.Redirect(BuildOverviewPage.BuildUrl(exec));
            else
                context.Response.Redirect(BuildUrl(executionId));
        }

        /// <summary>
        /// Applies the same privilege rules as CancelExecution but returns a yes/no answer, so the
        /// page can decide whether to offer cancel.
        /// </summary>
        private static bool CanCancel(Executions_Related exec)
        {
            if (exec.ExecutionMode_Code == "B")
                return WebUserContext.CanPerformTask(BuildMasterSecuredTask.Executions_ManageExecution, applicationId: exec.Application_Id, environmentId: exec.Environment_Id);
            else if (exec.ExecutionMode_Code == "S")
                return WebUserContext.CanPerformTask(BuildMasterSecuredTask.Executions_ManageExecution, applicationId: exec.Application_Id, environmentId: exec.Environment_Id);
            else if (exec.ExecutionMode_Code == "T")
                return WebUserContext.CanPerformTask(BuildMasterSecuredTask.Executions_ManageExecution, applicationId: exec.Application_Id, environmentId: exec.Environment_Id);
            else
                return WebUserContext.CanPerformTask(BuildMasterSecuredTask.Admin_ConfigureBuildMaster);
        }

        private static bool IsLocalUrl(string url)
        {
            if (string.IsNullOrEmpty(url) || url.Any(char.IsControl))
                return false;

            if (url[0] == '/')
                return url.Length == 1 || (url[1] != '/' && url[1] != '\\');

            if (url.Length > 1 && url[0] == '~' && url[1] == '/')
                return url.Length == 2 || (url[2] != '/' && url[2] != '\\');

            return false;
        }

        /// <summary>
        /// Returns null for modes with no known target, for M rows that are not application
        /// imports, and when the cache does not hold the imported application.
        /// </summary>
        private static string BuildRedirectUrl(Executions_Related exec)
        {
            if (exec.ExecutionMode_Code == "B" || exec.ExecutionMode_Code == "H" || exec.ExecutionMode_Code == "S")
            {
                return BuildOverviewPage.BuildUrl(exec);
            }
            else if (exec.ExecutionMode_Code == "M")
            {
                // Mode M rows store their general execution as persisted XML. Only an import that
                // names an application leads to that application's overview.
                var op = Persistence.DeserializeFromPersistedObjectXml<GeneralExecution>(exec.ManualExecution_Configuration, true);
                if (op is ImportApplicationExecution importOperation && !string.IsNullOrWhiteSpace(importOperation.ApplicationName))
                {
                    var application = ApplicationCache.GetApplication(importOperation.ApplicationName);
                    if (application != null)
                        return ApplicationOverviewPage.BuildUrl(application.Application_Id);
                }
            }

            return null;
        }

        /// <summary>
        /// Builds one snapshot covering all related executions. ServiceError is set if any model
        /// reports it, ended is true only when every run state is "C", failed is true if any status
        /// is "E", and the redirect is the first non-null one in list order. First throws if the
        /// requested id is absent, so the list is never empty after that line.
        /// </summary>
        private static async System.Threading.Tasks.Task<PageUpdateData> GetUpdateData(int executionId, int nextLogSequence, bool showDebug, bool checkPriv)
        {
            var executions = await ExecutionModel.GetModelsAsync(executionId, nextLogSequence, showDebug);
            var current = executions.First(e => e.Id == executionId);

            if (checkPriv)
                ValidatePrivileges(current.Execution);

            var update = new PageUpdateData
            {
                Executions = executions,
                ServiceError = executions.Any(m => m.ServiceError),
                RedirectUrl = executions.Select(m => BuildRedirectUrl(m.Execution)).FirstOrDefault(u => u != null),
                ExecutionsEnded = executions.All(m => m.RunState == "C"),
                AnyExecutionsFailed = executions.Any(m => m.Status == "E")
            };

            return update;
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
            ValidatePrivileges(this.Execution);
        }

        /// <summary>
        /// A null execution returns without any check.
        /// </summary>
        private static void ValidatePrivileges(Executions_Related execution)
        {
            if (execution == null)
                return;

            // B, T and S need ManageExecution, and D needs ExecuteChangeScripts; each is scoped to
            // the execution's application and environment.
            if (execution.ExecutionMode_Code == "B" || execution.ExecutionMode_Code == "T" || execution.ExecutionMode_Code == "S")
            {
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Executions_ManageExecution, applicationId: execution.Application_Id, environmentId: execution.Environment_Id);
            }
            else if (execution.ExecutionMode_Code == "D")
            {
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.DatabaseChangeScripts_ExecuteChangeScripts, applicationId: execution.Application_Id, environmentId: execution.Environment_Id);
            }
            else if (execution.ExecutionMode_Code == "M" && !string.IsNullOrEmpty(execution.ManualExecution_Configuration))
            {
                var genExec = Persistence.DeserializeFromPersistedObjectXml<GeneralExecution>(execution.ManualExecution_Configuration, true);
                // Import is tested first, so an import needs CreateApplication even if it also
                // implements the application interface. An export needs ManageApplication on every
                // listed application, and an export listing none needs admin rights.
                if (genExec is ImportApplicationExecution)
                {
                    WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Applications_CreateApplication);
                }
                else if (genExec is IApplicationGeneralExecution appGenExec)
                {
                    WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Applications_ManageApplication, applicationId: appGenExec.ApplicationId);
                }
                else if (genExec is ExportApplicationExecution expGenExec && expGenExec.ApplicationIds.Length > 0)
                {
                    foreach (var appId in expGenExec.ApplicationIds)
                        WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Applications_ManageApplication, applicationId: appId);
                }
                else
                {
                    WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Admin_ConfigureBuildMaster);
                }
            }
            else
            {
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Admin_ConfigureBuildMaster);
            }
        }

        protected override void AddSideBySideResources()
        {
            // Loads the page's own stylesheet and script; the dark-mode stylesheet is added only
            // when dark mode is on.
            this.IncludeClientResource(new StylesheetResource("/pages/executions/executioninprogresspage.cs.css"));
            this.IncludeClientResource(new JavascriptResource("/pages/executions/executioninprogresspage.cs.js"));
            if (this.IsDarkModeEnabled)
                this.IncludeClientResource(new StylesheetResource("/pages/executions/executioninprogresspage.cs.darkmode.css"));
        }

        /// <summary>
        /// Initial payload: the update snapshot plus what the client needs to start polling.
        /// </summary>
        private sealed class PageInputData : PageUpdateData
        {
            public int InitialExecutionId { get; set; }
            public string UpdateUrl { get; set; }
            public bool CanShowDebug { get; set; }
        }

        /// <summary>
        /// Shape returned by each poll, also used as the base of the initial input.
        /// </summary>
        private class PageUpdateData
        {
            public System.Collections.Generic.IEnumerable<ExecutionModel> Executions { get; set; }
            public string RedirectUrl { get; set; }
            public bool ServiceError { get; set; }
            public bool ExecutionsEnded { get; set; }
            public bool AnyExecutionsFailed { get; set; }
        }
    }
}
