/*
 * Shows, in a modal window, one build's promotion to a pipeline stage: its status and override
 * details, who promoted it, the approvals received for that stage, a table of the stage's
 * executions, and a deploy or re-deploy button. The promotion comes from the PromotionId query
 * argument. The build model is built from that promotion's build, and the environment map is a
 * name-to-id lookup. All three load lazily, so CreateChildControls and ValidatePrivileges share
 * one load of each per page instance. Before the build model is touched, the promotion must be
 * checked for null, and both entry points do this.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Promotions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Builds.Promotions
{
    /// <summary>
    /// ValidatePrivileges adds per-environment execution-view checks on top of the build-view task
    /// this attribute requires.
    /// </summary>
    [ModalPage(MinimumHeight = 550, MinimumWidth = 700), CanonicalUrl("/builds/promotion"), SecuredTaskRequired(BuildMasterSecuredTask.Builds_ViewBuild)]
    internal sealed class PromotionDetailsPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Each query runs only on first access of its wrapper property below, and at most once for
        /// this page instance.
        /// </summary>
        private readonly Lazy<BuildPromotions_Extended> getPromotion;
        private readonly Lazy<Dictionary<string, int>> getEnvironments;
        private readonly Lazy<BuildModel> getBuildModel;

        private BuildPromotions_Extended promotion => this.getPromotion.Value;
        private Dictionary<string, int> environments => this.getEnvironments.Value;
        private BuildModel buildModel => this.getBuildModel.Value;

        public PromotionDetailsPage()
        {
            // The lambda reads PromotionId when first evaluated, not in the constructor, so it
            // uses the query-string value assigned to the property after construction.
            this.getPromotion = new Lazy<BuildPromotions_Extended>(() => DB.Builds_GetPromotion(this.PromotionId));
            // Keys are compared case-insensitively so stage target names match environment names
            // regardless of case. ToDictionary throws if two environments share a name that
            // differs only in case.
            this.getEnvironments = new Lazy<Dictionary<string, int>>(() => DB.Environments_GetEnvironments().ToDictionary(e => e.Environment_Name, e => e.Environment_Id, StringComparer.OrdinalIgnoreCase));
            // This dereferences promotion, so it throws if the promotion was not found; callers
            // read buildModel only after the null check.
            this.getBuildModel = new Lazy<BuildModel>(() => new BuildModel(this.promotion.Build_Id, null));
        }

        [QueryStringArgument]
        public int PromotionId { get; set; }

        /// <summary>
        /// Produces the canonical URL carrying the promotion id as the query argument that
        /// PromotionId is bound from.
        /// </summary>
        public static string BuildUrl(int promotionId) => HttpArgumentProvider.BuildUrl<PromotionDetailsPage>(Arg(nameof(PromotionId), promotionId));

        protected override void CreateChildControls()
        {
            // An unknown promotion id closes the modal instead of rendering an empty page.
            if (this.promotion == null)
            {
                this.CloseModalWindow();
                return;
            }

            // With a release, for example, application "Web", release "1.2", build "7", stage
            // "Test" gives "Web 1.2 (Build 7) to Test"; without one it gives "Web Build 7 to
            // Test".
            this.Title = this.promotion.Release_Id != null ?
                $"{this.promotion.Application_Name} {this.promotion.Release_Name} (Build {this.promotion.Build_Number}) to {this.promotion.PipelineStage_Name}" :
                $"{this.promotion.Application_Name} Build {this.promotion.Build_Number} to {this.promotion.PipelineStage_Name}";

            // Sections render in this order: promotion details, approvals, executions, then the
            // buttons.
            this.MainContent.Add(
                this.BuildPromotionDetails(),
                BuildApprovalsDetails(this.buildModel, this.promotion.PipelineStage_Name),
                BuildExecutionLinks(this.buildModel, this.promotion.PipelineStage_Name),
                new ActionButtonContainer(
                    this.BuildDeployButton(),
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// The status name is mapped case-insensitively to a block style, so "Failed" shows as
        /// Error and any unlisted name shows as Unknown. The override link appears only when the
        /// status is neither Completed nor Executing and the user may force the stage. The override
        /// note appears only once an override date exists.
        /// </summary>
        private ISimpleControl BuildPromotionDetails() => new TitledContainer(
            "Stage Promotion Details",
            new StyledTable(
                new StyledTableRow(
                     "Status",
                     new StyledTableCell(
                        new InfoBlock(this.promotion.PromotionStatus_Name)
                        {
                            Solid = false,
                            BlockType = AH.Switch<string, InfoBlockType>(this.promotion.PromotionStatus_Name, StringComparer.OrdinalIgnoreCase)
                                .Case("AwaitingExecution", InfoBlockType.Pending)
                                .Case("Completed", InfoBlockType.Success)
                                .Case("Executing", InfoBlockType.Executing)
                                .Case("Failed", InfoBlockType.Error)
                                .Default(InfoBlockType.Unknown)
                                .End(),
                        },
                        " ",
                        new A(OverrideStatusPage.BuildUrl(this.promotion.Promotion_Id), "[override]") { Visible = this.promotion.PromotionStatus_Name != "Completed" && this.promotion.PromotionStatus_Name != "Executing" && this.buildModel.CanPerformForce(this.promotion.PipelineStage_Name) },
                        new Div($"Overridden {WUtil.FormatUtcDateTime(promotion.StatusOverridden_Date)} by {this.promotion.StatusOverriddenBy_User_Name}: {this.promotion.StatusOverriddenReason_Text}") { Visible = this.promotion.StatusOverridden_Date != null, Style = "font-style:italic;" }
                    )
                 ),
                new StyledTableRow(
                    "Promoted",
                    new StyledTableCell(
                        WUtil.FormatUtcDateTime(this.promotion.Promoted_Date) + " by " + this.promotion.PromotedBy_Name,
                        new Span(" (forced)") { Visible = (bool)this.promotion.Forced_Indicator },
                        new Div(new I(this.promotion.Comments_Text ?? string.Empty)) { Visible = !string.IsNullOrWhiteSpace(this.promotion.Comments_Text) }
                    )
                )
            )
        );

        /// <summary>
        /// Approvals are matched to the stage by name, ignoring case. Either the empty-state
        /// paragraph or the table is visible, never both.
        /// </summary>
        private static ISimpleControl BuildApprovalsDetails(BuildModel buildModel, string stageName)
        {
            var approvals = buildModel.BuildApprovalsReceived
                .Where(a => string.Equals(a.PipelineStage_Name, stageName, StringComparison.OrdinalIgnoreCase))
                .ToList();

            return new TitledContainer(
                "Approvals",
                new P("No approvals were received for this stage.") { Visible = approvals.Count == 0 },
                new StyledTable(approvals.Select(a => new StyledTableRow(
                    a.Requirement_Description,
                    new Span(
                        WUtil.FormatFriendlyUserActionTime(a.User_Name, a.Received_Date),
                        new Div(new I(a.Comments_Text))
                    )
                ))) { Visible = approvals.Count > 0 }
            );
        }

        private static ISimpleControl BuildExecutionLinks(BuildModel buildModel, string stageName)
        {
            // Both lists are narrowed to this stage by case-insensitive name before they are
            // combined into display rows.
            var stageExecutions = buildModel.StageExecutions
                .Where(se => string.Equals(se.PipelineStage_Name, stageName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            var stageTargetExecutions = buildModel.TargetExecutions
                .Where(te => string.Equals(te.PipelineStage_Name, stageName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            int? appId = buildModel.Build.Application_Id;

            // Each row carries the environment id used to secure its link; it is null when no
            // single environment applies.
            var executions = new List<(int ExecutionId, DateTime StartDate, string RunState, string Status, int? EnvironmentId)>();

            // With no stage-level executions, each target execution becomes its own row. Otherwise
            // there is one row per stage execution, and target executions not linked to any stage
            // execution are not shown.
            if (stageExecutions.Count == 0 && stageTargetExecutions.Count > 0)
            {
                executions.AddRange(stageTargetExecutions.Select(te => (te.Execution_Id, te.ExecutionStart_Date, te.ExecutionRunState_Code, te.ExecutionStatus_Code, te.Environment_Id)));
            }
            else if (stageExecutions.Count > 0)
            {
                foreach (var se in stageExecutions)
                {
                    // A stage execution with exactly one linked target is shown as that target, so
                    // the link goes to the concrete environment. For example, stage execution 10
                    // with targets 11 and 12 stays as one row for 10 with no environment id.
                    var targets = stageTargetExecutions.Where(te => te.PipelineStageDeploymentExecution_Id == se.Execution_Id).ToList();
                    if (targets.Count == 1)
                    {
                        executions.Add((targets[0].Execution_Id, targets[0].ExecutionStart_Date, targets[0].ExecutionRunState_Code, targets[0].ExecutionStatus_Code, targets[0].Environment_Id));
                    }
                    else
                    {
                        executions.Add((se.Execution_Id, se.ExecutionStart_Date, se.ExecutionRunState_Code, se.ExecutionStatus_Code, null));
                    }
                }
            }

            return new TitledContainer(
                "Executions",
                new P("Nothing was executed for this stage.") { Visible = executions.Count == 0 },
                new StyledTable(
                    executions.OrderByDescending(e => e.StartDate)
                        .Select(x => new StyledTableRow(
                            new A(
                                ExecutionDetailsPage.BuildUrl(x.ExecutionId, null),
                                WUtil.FormatUtcDateTime(x.StartDate)
                            )
                            {
                                Target = "_top"
                            }
                            .ToSecuredLink(BuildMasterSecuredTask.Executions_ViewExecution, appId, null, x.EnvironmentId),
                            CreateExecutionStatusBlock(x.RunState, x.Status)
                        ))
                    ) { Visible = executions.Count > 0 }
            );
        }

        /// <summary>
        /// An empty literal is returned rather than null so the button container always receives a
        /// control, even when the user may not deploy.
        /// </summary>
        private ISimpleControl BuildDeployButton()
        {
            var result = new LiteralHtml();
            if (!this.buildModel.CanPerformDeploy(this.promotion.PipelineStage_Name))
                return result;

            // The label reads "Re-Deploy" once any execution exists for this stage. Both labels
            // lead to the same scheduling page for this promotion.
            if (this.buildModel.StageExecutions.Any(se => string.Equals(se.PipelineStage_Name, this.promotion.PipelineStage_Name, StringComparison.OrdinalIgnoreCase)))
                return new ButtonLink(ScheduleExecutionPage.BuildUrl(this.PromotionId), "Re-Deploy to " + this.promotion.PipelineStage_Name);
            else
                return new ButtonLink(ScheduleExecutionPage.BuildUrl(this.PromotionId), "Deploy to " + this.promotion.PipelineStage_Name);
        }

        /// <summary>
        /// This demands execution-view rights for every environment the promotion may touch, so
        /// users without access to one of those environments are stopped.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
            if (this.promotion == null)
                return;

            var environmentIds = new List<int>();
            // Planned target environments are added only while the promotion is executing or
            // awaiting execution. Names missing from the environment map, or blank, are skipped.
            if (this.promotion.PromotionStatus_Name == "Executing" || this.promotion.PromotionStatus_Name == "AwaitingExecution")
            {
                var stage = buildModel?.Pipeline.TryGetStage(this.promotion.PipelineStage_Name);

                if (stage != null)
                foreach (var environmentName in stage.Targets.Where(t => !string.IsNullOrWhiteSpace(t.EnvironmentName)).Select(t => t.EnvironmentName))
                {
                    if (this.environments.TryGetValue(environmentName, out int environmentId))
                    {
                        environmentIds.Add(environmentId);
                    }
                }
            }

            // These target executions come from every stage of the build, not just this one, so an
            // id can be added more than once; each occurrence is validated again.
            environmentIds.AddRange(this.buildModel.TargetExecutions.Where(e => e.Environment_Id != null).Select(e => e.Environment_Id.Value));

            foreach (int environmentId in environmentIds)
            {
                UserContext.Current.ValidatePrivileges(
                    BuildMasterSecuredTask.Executions_ViewExecution,
                    this.promotion.Application_Id,
                    null,
                    environmentId
                );
            }

            // When no environment applies, the check falls back to application-level execution
            // rights.
            if (environmentIds.Count == 0)
            {
                UserContext.Current.ValidatePrivileges(
                    BuildMasterSecuredTask.Executions_ViewExecution,
                    this.promotion.Application_Id,
                    null,
                    null
                );
            }
        }

        /// <summary>
        /// Run state is checked before status, so state "X" with status "E" shows Executing, not
        /// Failed. Only once the state is neither "X" nor "P" do the status codes "W", "S" and "E"
        /// decide the block. Any other combination shows as Unknown with the raw "state:status"
        /// text.
        /// </summary>
        internal static InfoBlock CreateExecutionStatusBlock(string state, string status)
        {
            InfoBlock infoBlock;
            if (state == "X")
                infoBlock = InfoBlock.Executing(Data.Domains.ExecutionRunState.GetName(state));
            else if (state == "P")
                infoBlock = InfoBlock.Pending(Data.Domains.ExecutionRunState.GetName(state));
            else if (status == "W")
                infoBlock = InfoBlock.Warning("Succeeded (with warnings)");
            else if (status == "S")
                infoBlock = InfoBlock.Success("Succeeded");
            else if (status == "E")
                infoBlock = InfoBlock.Error("Failed");
            else
                infoBlock = InfoBlock.Unknown($"{state}:{status} is unknown");

            // Execution blocks are solid, unlike the promotion status block, which sets Solid to
            // false.
            infoBlock.Solid = true;
            return infoBlock;
        }
    }
}
