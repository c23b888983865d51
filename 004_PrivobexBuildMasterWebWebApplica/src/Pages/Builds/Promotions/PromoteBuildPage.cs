/*
 * Renders a modal dialog that shows whether a build can be deployed to one pipeline stage and lets
 * the user promote and deploy it. CreateChildControlsAsync loads a BuildModel from the
 * query-string build id and computes the deploy and promote flags. It closes the dialog early when
 * the build, the stage or the permission is missing, or when the build was already promoted to
 * that stage. Otherwise it has helper methods fill the status, schedule and plan rows, which read
 * the model, the stage and both flags, so they must run after those are set. When a promotion is
 * already scheduled, the comments, variable prompts and deploy button are hidden, and the schedule
 * row offers a cancel action handled by an Ajax method.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Pipelines.Events;
using Privobex.BuildMaster.Variables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls.Variables;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Promotions
{
    /// <summary>
    /// Opened as a modal and gated on the deploy-build secured task.
    /// </summary>
    [ModalPage]
    [PageTitle("Deploy Build")]
    [CanonicalUrl("/builds/promote")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Builds_DeployBuild)]
    internal sealed class PromoteBuildPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// These three rows are fields because helper methods fill them after construction and some
        /// are registered for partial rendering; the cancel link later re-renders trSchedule alone.
        /// </summary>
        private readonly StyledTableRow trStatus = new("Status:");
        private readonly StyledTableRow trSchedule = new("Schedule:");
        private readonly StyledTableRow trDeploymentPlan = new("Script:");
        /// <summary>
        /// Set at the start of CreateChildControlsAsync; every other member that reads it relies on
        /// that having happened.
        /// </summary>
        private BuildModel buildModel;
        private bool canDeploy;
        /// <summary>
        /// AnnotatedBool rather than bool because the status row shows its FailureReason when
        /// promotion is blocked.
        /// </summary>
        private AnnotatedBool canPromote;

        [QueryStringArgument]
        public int BuildId { get; set; }

        [QueryStringArgument]
        public string StageName { get; set; }

        /// <summary>
        /// Encodes the build id and stage name as query-string arguments of this page.
        /// </summary>
        public static string BuildUrl(int buildId, string stageName, bool? force = null)
        {
            return HttpArgumentProvider.BuildUrl<PromoteBuildPage>(
                Arg(nameof(BuildId), buildId),
                Arg(nameof(StageName), stageName)
            );
        }

        /// <summary>
        /// Recomputed on each access; null when the build has no pipeline or the pipeline has no
        /// stage with this name.
        /// </summary>
        private PipelineStage stage => this.buildModel.Pipeline?.TryGetStage(this.StageName);
        /// <summary>
        /// Re-evaluated on every access; the first scheduled promotion whose stage matches ignoring
        /// case, or null when nothing is scheduled for this stage.
        /// </summary>
        private BuildPromotionsScheduled_Extended scheduled => this.buildModel.ScheduledBuildPromotions.FirstOrDefault(p => string.Equals(p.PipelineStage_Name, this.StageName, StringComparison.OrdinalIgnoreCase));

        protected async override Task CreateChildControlsAsync()
        {
            // The model must be loaded before either permission check, since both are asked of it.
            this.buildModel = new BuildModel(this.BuildId);
            this.canDeploy = this.buildModel.CanPerformDeploy(this.StageName);
            this.canPromote = await this.buildModel.CanPromoteAsync(this.StageName);

            // The dialog closes before building anything if the build is missing, or if any
            // existing promotion already names this stage (matched ignoring case, so "prod" blocks
            // "Prod"). It also closes if the stage is not in the pipeline or the user cannot
            // deploy to it.
            if (this.buildModel.Build == null || this.buildModel.BuildPromotions.Any(p => string.Equals(p.PipelineStage_Name, this.StageName, StringComparison.OrdinalIgnoreCase))
                || this.stage == null || !this.canDeploy)
            {
                this.CloseModalWindow();
                return;
            }

            // Prompted values only feed the immediate deploy, so the prompts are hidden when a
            // scheduled promotion exists.
            var ctlVariablePrompts = VariablePrompts.ForPromotion(this.buildModel, this.StageName);
            ctlVariablePrompts.Visible = this.scheduled == null;

            var txtComments = new AhTextInput()
            {
                Placeholder = "None",
                Visible = this.scheduled == null,
                Style = "width: 100%"
            };

            // The empty third cell fills the action column that the status and schedule rows use
            // for their links.
            var trDeployment = new StyledTableRow("Deploy to:", this.StageName, "");
            if (!string.IsNullOrEmpty(this.stage?.Description))
                trDeployment.Cells[1].Controls.Add(new Div(new I(this.stage.Description)));

            // Each helper fills one of the field rows; they are called here because they need
            // stage, scheduled and both flags resolved.
            this.CreateStatusRow();
            this.CreateDateRow();

            var trApprovals = new StyledTableRow("Manual Approvals:", new ManualApprovalChecklist(this.buildModel, this.stage), "");
            this.CreateDeploymentPlanRow();

            var trComments = new StyledTableRow("Comments:", txtComments, "");

            var divVariablePrompts = new Div(ctlVariablePrompts);

            var actions = new ActionButtonContainer(
                new PostBackButtonLink()
                {
                    InnerText = "Deploy to " + this.StageName,
                    ClickAsync = async () =>
                    {
                        // Promotion must happen before deployment because its returned id is the
                        // promotion id passed to DeployBuildAsync. Force is always false here; forcing
                        // past a block goes through ForceBuildPage instead.
                        int buildId = await this.buildModel.PromoteBuildAsync(stageName: this.StageName, comments: txtComments.Value.NullIf(string.Empty), force: false);
                        // The execution id returned here is what the dialog redirects to once it
                        // closes.
                        int executionId = await this.buildModel.DeployBuildAsync(promotionId: buildId, variableValues: ctlVariablePrompts.GetVariableValues());

                        // Triggers the executer named "Execution Dispatcher" through the service
                        // messenger right after the execution is queued.
                        BuildMasterServiceMessenger.RunExecuter("Execution Dispatcher");

                        // Closes the modal and sends the caller to the progress page of the new
                        // execution.
                        this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId));
                    },
                    Visible = this.scheduled == null && this.canPromote
                },
                new CloseModalButtonLink()
            );

            // Registers the controls that can be re-rendered in place without reloading the
            // dialog; trSchedule must be here for the cancel link's UpdateOnClose to refresh it.
            this.HeadContent.Add(
                new PartialRenderSetRegistration(
                    this.trStatus,
                    this.trSchedule,
                    trApprovals,
                    actions,
                    divVariablePrompts,
                    trComments
                )
            );

            // Row order here sets the on-screen order, independent of the order in which the rows
            // were filled.
            AhControls.Add(
                this.MainContent,
                new StyledTable(
                    trDeployment,
                    this.trStatus,
                    this.trSchedule,
                    this.trDeploymentPlan,
                    trApprovals,
                    trComments
                )
                {
                    Class = "status"
                },
                divVariablePrompts,
                actions
            );
        }

        /// <summary>
        /// Adds exactly two cells, a message and an action, in both branches, so the row keeps the
        /// same shape.
        /// </summary>
        private void CreateStatusRow()
        {
            // cannot promote due to a blocking issue
            if (!this.canPromote)
            {
                // Shows the blocked warning with the reason carried by canPromote.
                this.trStatus.Cells.Add(
                    new StyledTableCell(
                        InfoBlock.Warning(
                            "Deployment to " + this.StageName + " blocked"
                        ),
                        new P(
                            new I(this.canPromote.FailureReason)
                        )
                    )
                );
                // The force link points to a separate page and is shown only if the user may force
                // this stage.
                this.trStatus.Cells.Add(
                    new StyledTableCell(
                        new A(ForceBuildPage.BuildUrl(this.BuildId, this.StageName), "force")
                        {
                            Visible = this.buildModel.CanPerformForce(this.StageName)
                        }
                    )
                );
                return;
            }

            // ready for deployment
            this.trStatus.Cells.Add(
                new StyledTableCell(
                    InfoBlock.Success(
                        "Ready for Deployment to " + this.StageName
                    )
                )
            );
            // An empty action cell keeps the two-cell shape when there is nothing to offer.
            this.trStatus.Cells.Add(
                new StyledTableCell()
            );
        }
        /// <summary>
        /// Also adds two cells in every branch: a text cell and an action link cell.
        /// </summary>
        private void CreateDateRow()
        {
            if (this.scheduled == null)
            {
                this.trSchedule.Cells.Add(
                    new StyledTableCell(
                        new I("not scheduled")
                    )
                );
                this.trSchedule.Cells.Add(
                    new StyledTableCell(
                        new A(SchedulePromotionPage.BuildUrl(this.BuildId, this.StageName), "schedule")
                        {
                            Visible = this.canDeploy
                        }
                    )
                );
            }
            else
            {
                // Compared against UtcNow, so PromoteOn_Date is treated as UTC. A promotion set
                // for 10:00 viewed at 10:05 reads "Automatic"; an exactly equal time counts as
                // due.
                if (this.scheduled.PromoteOn_Date <= DateTime.UtcNow)
                {
                    this.trSchedule.Cells.Add(
                        new StyledTableCell(
                            "Automatic, once all pre-deployment checks are met"
                        )
                    );
                }
                else
                {
                    // Formats the future date in the user's date format.
                    this.trSchedule.Cells.Add(
                        new StyledTableCell(
                            "After " + WUtil.FormatUtcDateTime(this.scheduled.PromoteOn_Date, DateTimeFormat.UserDate) + ", if all pre-deployment checks are met"
                        )
                    );
                }
                // The cancel link calls CancelSchedulePromotion via Ajax and then re-renders only
                // the schedule row.
                this.trSchedule.Cells.Add(
                    new StyledTableCell(
                        new ActionHyperLink(ActionHandlerDirective.Create(CancelSchedulePromotion, this.BuildId, this.StageName), "cancel")
                        {
                            Visible = this.canDeploy,
                            UpdateOnClose = new PartialRenderDirective(this.trSchedule)
                        }
                    )
                );
            }
        }
        /// <summary>
        /// Fills the plan cell with event-listener steps and deployment targets, then adds a link
        /// to the pipeline.
        /// </summary>
        private void CreateDeploymentPlanRow()
        {
            var cDeploymentPlan = new StyledTableCell();
            // Targets are written into whatever eTargets points to: the cell itself when no
            // listeners apply, or a list item placed between the before and after steps when they
            // do.
            Element eTargets = cDeploymentPlan;

            // A deferred query filtered three times below; each ToList enumerates the pipeline's
            // listeners again.
            var relevantListeners = this.buildModel.Pipeline.EventListeners.Where(e => this.relevantToStage(e));

            var invalidListeners = relevantListeners.Where(e => e.Event == PipelineEvent.BeforeStageDeploy).ToList();
            var successListeners = relevantListeners.Where(e => e.Event == PipelineEvent.StageDeploySuccess).ToList();
            var failListeners = relevantListeners.Where(e => e.Event == PipelineEvent.StageDeployFailure).ToList();

            // The four-step ordered list is built only if at least one relevant listener exists.
            // Otherwise the cell holds just the target description.
            if (invalidListeners.Any() || successListeners.Any() || failListeners.Any())
            {
                var liBefore = new Li("Before execution: ");
                // One listener is shown inline after the label, several as a numbered sub-list,
                // and none leaves the bare label.
                if (invalidListeners.Count == 1)
                {
                    liBefore.Controls.Add(new LiteralHtml(invalidListeners[0].GetDescription().ShortDescription.ToHtml()));
                }
                else if (invalidListeners.Count > 1)
                {
                    liBefore.Controls.Add(new Ol(invalidListeners.Select(s => new Li(new LiteralHtml(s.GetDescription().ShortDescription.ToHtml())))));
                }

                var liSuccess = new Li("If successful: ");
                if (successListeners.Count == 1)
                {
                    liSuccess.Controls.Add(new LiteralHtml(successListeners[0].GetDescription().ShortDescription.ToHtml()));
                }
                else if (successListeners.Count > 1)
                {
                    liSuccess.Controls.Add(new Ol(successListeners.Select(s => new Li(new LiteralHtml(s.GetDescription().ShortDescription.ToHtml())))));
                }

                var liFailed = new Li("If failed:");
                if (failListeners.Count == 1)
                {
                    liFailed.Controls.Add(new LiteralHtml(failListeners[0].GetDescription().ShortDescription.ToHtml()));
                }
                else if (failListeners.Count > 1)
                {
                    liFailed.Controls.Add(new Ol(failListeners.Select(s => new Li(new LiteralHtml(s.GetDescription().ShortDescription.ToHtml())))));
                }

                // An empty item is reserved as the second step so the targets appear between the
                // before-execution and outcome steps.
                eTargets = new Li();
                cDeploymentPlan.Controls.Add(
                    new Ol(
                        liBefore,
                        eTargets,
                        liSuccess,
                        liFailed
                    )
                );
            }

            // stage is not null here because CreateChildControlsAsync returns early when it is.
            if (this.stage.Targets.Count == 0)
            {
                eTargets.Controls.Add(
                    new I("none")
                );
            }
            else if (this.stage.Targets.Count == 1)
            {
                eTargets.Controls.Add(
                    new Span(formatTarget(this.stage.Targets[0]))
                );
            }
            else
            {
                Element eList;
                // Sequential stages get a numbered list to show order; parallel ones get bullets.
                if (this.stage.TargetExecutionMode == TargetExecutionMode.Sequential)
                    eList = new Ol();
                else
                    eList = new Ul();

                eTargets.Controls.Add(
                    new LiteralHtml("Deployment Targets:"),
                    eList
                );

                // Repointed so the loop appends items to the list rather than to the container
                // holding its heading.
                eTargets = eList;
                foreach (var target in this.stage.Targets)
                {
                    eTargets.Controls.Add(
                        new Li(formatTarget(target))
                    );
                }
            }

            this.trDeploymentPlan.Cells.Add(cDeploymentPlan);

            // Target "_top" opens the pipeline overview in the full window instead of inside the
            // modal.
            this.trDeploymentPlan.Cells.Add(
                new StyledTableCell(
                    new A(PipelineOverviewPage.BuildUrl(this.buildModel.PipelineLoadResults.PipelineId, (ApplicationId) this.buildModel.Build.Application_Id), "view pipeline")
                    {
                        Target = "_top"
                    }
                )
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }

        [Privobex.Web.Handlers.AjaxMethod]
        private static void CancelSchedulePromotion(int buildId, string stageName)
        {
            // Runs as its own request, so it builds a fresh model and repeats the
            // deploy-permission check before changing anything.
            var model = new BuildModel(buildId);

            if (model.CanPerformDeploy(stageName))
            {
                // Rescheduling with a null date, null condition and null comments clears the
                // existing schedule for this build and stage.
                DB.Promotions_SchedulePromotion(
                    Build_Id: buildId,
                    PipelineStage_Name: stageName,
                    PromoteOn_Date: null,
                    PromoteAfter: null,
                    Comments: null);
            }
        }
        protected override void AddSideBySideResources()
        {
            // Loads the stylesheet that sits beside this page's source.
            this.IncludeClientResource(new StylesheetResource("~/pages/builds/promotions/promotebuildpage.cs.css"));
        }

        private bool relevantToStage(PipelineEventListener e)
        {
            // A listener with no stage names applies to every stage; otherwise the stage must be
            // listed, ignoring case.
            return e.PipelineStageNames.Count == 0 || e.PipelineStageNames.Contains(this.StageName, StringComparer.OrdinalIgnoreCase);
        }
        internal static string formatTarget(PipelineStageTarget target)
        {
            string server;

            // Builds the server part of the text. For example, roles "web" and "api" in
            // environment "Prod" give "to web, api servers in Prod".
            switch (target.DefaultServerContext)
            {
                case DefaultTargetServerContext.NotSet:
                    server = "(invalid target)";
                    break;
                case DefaultTargetServerContext.SpecificServersByName:
                    server = "to " + string.Join(", ", target.ServerNames);
                    break;
                case DefaultTargetServerContext.AllActiveServersInEnvironment:
                    server = "to all servers in " + target.EnvironmentName;
                    break;
                case DefaultTargetServerContext.AllActiveServersWithRole:
                    server = "to " + string.Join(", ", target.ServerRoleNames) + " servers in " + target.EnvironmentName;
                    break;
                // Any context value not handled above is shown as "(no servers)".
                default:
                    server = "(no servers)";
                    break;
            }

            return target.ScriptId + " " + server;
        }
    }
}
