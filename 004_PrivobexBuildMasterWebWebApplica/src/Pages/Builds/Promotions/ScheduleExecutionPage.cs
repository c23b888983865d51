/*
 * Builds a modal form that deploys a build to the stage named by an existing promotion, either at
 * once or at a chosen time. CreateChildControls loads the promotion from the PromotionId query
 * argument and checks deploy rights for its stage. If the pipeline or stage is missing, it shows
 * an error and stops before any form is built. The button's click handler calls DeployBuildAsync
 * and then closes the modal, redirecting by the chosen option. An inline script shows the date and
 * time fields only when "later" is selected.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web.WebApplication.Controls.Variables;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Web.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Promotions
{
    /// <summary>
    /// Modal popup that allows users to either deploy a build or schedule a deployment.
    /// </summary>
    [ModalPage(Height = 400, MinimumWidth = 600)]
    [CanonicalUrl("/builds/execution/schedule")]
    internal sealed class ScheduleExecutionPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Bound from the query string under the property's name, which is the name BuildUrl writes
        /// via nameof.
        /// </summary>
        [QueryStringArgument]
        public int PromotionId { get; set; }

        public static string BuildUrl(int promotionId) => BuildUrl<ScheduleExecutionPage>(Arg(nameof(PromotionId), promotionId));

        protected override void CreateChildControls()
        {
            BuildPromotions_Extended promotion = DB.Builds_GetPromotion(this.PromotionId);
            BuildModel buildModel = new BuildModel(promotion.Build_Id);

            // Runs before any content is added, so a user without deploy rights for this stage
            // gets an exception instead of a partial form.
            if (!buildModel.CanPerformDeploy(promotion.PipelineStage_Name))
            {
                throw new SecuredTaskDeniedException(BuildMasterSecuredTask.Builds_DeployBuild, UserContext.Current.UserInfo.Name);
            }

            var stageName = promotion.PipelineStage_Name;
            var pipeline = buildModel.Pipeline;
            this.Title = "Deploy to " + stageName;

            // The null-conditional covers both a missing pipeline and a missing stage: either case
            // yields null, shows the error and returns.
            if (pipeline?.TryGetStage(stageName) == null)
            {
                this.MainContent.Add(
                    InfoBox.Error($"The pipeline ({promotion.Pipeline_Name}) or stage ({promotion.PipelineStage_Name}) no longer exists.")
                );
                return;
            }

            // Only a warning: a promotion that already has an execution with status code "S" can
            // still be deployed again.
            if (buildModel.StageExecutions.Any(se => se.Promotion_Id == this.PromotionId && se.ExecutionStatus_Code == "S"))
            {
                this.MainContent.Add(
                    InfoBox.Warning("This build has already been successfully deployed to the " + stageName + " stage. ")
                );
            }

            // IsIdRequired makes the control render an ID that the inline script can find; "now"
            // is the default selection.
            var ddlOptions = new SelectList(
                new SelectListItem("Deploy immediately", "now", true),
                new SelectListItem("Deploy at a specific time...", "later")
            )
            {
                IsIdRequired = true
            };

            // Both default to the server's local current date and time, which matches how the
            // click handler reads them.
            var txtPromotionDate = new AhDateInput { Value = DateOnly.FromDateTime(DateTime.Now), Required = true };
            var txtPromotionTime = new TimePicker { Time = TimeOnly.FromDateTime(DateTime.Now), Required = true };

            var ctlVariablePrompts = VariablePrompts.ForPromotion(buildModel, stageName);

            var btnContinue = new PostBackButtonLink
            {
                InnerText = "Deploy to " + stageName,
                ClickAsync = async () =>
                {
                    // "now" starts the execution at once; "later" reads the date and time as local
                    // time and converts them to UTC.
                    var executionId = await buildModel.DeployBuildAsync(
                        promotionId: promotion.Promotion_Id,
                        variableValues: ctlVariablePrompts.GetVariableValues(),
                        scheduledDate: ddlOptions.SelectedValue == "now" ? null : txtPromotionDate.Value?.ToDateTime(txtPromotionTime.Time ?? TimeOnly.MinValue).ToUniversalTime()
                    );

                    // For "now" the dispatcher is told to run so the new execution starts, and the
                    // modal redirects to that execution's progress page; a scheduled deploy
                    // returns to the build overview.
                    if (ddlOptions.SelectedValue == "now")
                    {
                        BuildMasterServiceMessenger.RunExecuter("Execution Dispatcher");
                        this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId));
                    }
                    else
                    {
                        this.CloseModalWindow(BuildOverviewPage.BuildUrl(promotion));
                    }
                }
            };

            // Needs a rendered ID so the script can show or hide it.
            var ctlDateContainer = new Div(
                new SlimFormField("Date:", txtPromotionDate),
                new SlimFormField("Time:", txtPromotionTime)
            )
            {
                IsIdRequired = true
            };

            HeadContent.Add(
                new RenderJQueryDocReadyDelegator(w =>
                {
                    w.Write($"var s = $('#{ddlOptions.ID}'), c = $('#{ctlDateContainer.ID}');");
                    w.Write("function t(){if (s.val()=='later') c.show(); else c.hide();}");
                    // Calling t() once on load hides the date fields under the default "now", and
                    // then again on every change.
                    w.Write("t();s.change(t);");
                })
            );

            // The rejection notice is always added but only visible when the build status is
            // "Rejected".
            MainContent.Add(
                new InfoBox(InfoBoxType.Warning, "NOTE: build " + promotion.Build_Number + " has been rejected; you can still deploy to the stage.")
                {
                    Visible = promotion.BuildStatus_Name == "Rejected"
                },
                new SlimFormField("Stage:", promotion.PipelineStage_Name),
                new SlimFormField("Schedule options:", ddlOptions),
                ctlDateContainer,
                ctlVariablePrompts,
                new ActionButtonContainer(btnContinue, new CloseModalButtonLink())
            );
        }

        /// <summary>
        /// Left empty: the permission check happens in CreateChildControls.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
