/*
 * Shows a modal form that marks an unfinished promotion as completed, so deployments to the next
 * pipeline stage are allowed. The promotion id from the query string leads to the promotion row
 * and its build. After the force permission check, promotions that cannot be overridden simply
 * close the modal. Otherwise the button writes a completed status with a reason and refreshes the
 * parent page.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Promotions
{
    [ModalPage(Height = 480, Width = 640)]
    [PageTitle("Override Promotion Status")]
    [CanonicalUrl("/builds/promote/override")]
    internal sealed class OverrideStatusPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public int PromotionId { get; set; }

        public static string BuildUrl(int promotionId)
        {
            return HttpArgumentProvider.BuildUrl<OverrideStatusPage>(
                Arg(nameof(PromotionId), promotionId));
        }

        protected override void CreateChildControls()
        {
            // Loads the promotion row; its build id and stage name feed the permission check and
            // stage lookup below.
            var promotion = DB.Builds_GetPromotion(this.PromotionId);

            var build = new BuildModel(promotion.Build_Id);
            if (!build.CanPerformForce(promotion.PipelineStage_Name))
                throw new SecuredTaskDeniedException(BuildMasterSecuredTask.Builds_ManageBuild, Privobex.Security.UserContext.Current.UserInfo.Name);

            var stage = build.Pipeline.TryGetStage(promotion.PipelineStage_Name);

            // There is nothing to override when the build is no longer Active, the promotion is
            // already Completed, or the stage is not in the build's pipeline; the modal closes and
            // the parent refreshes instead of showing the form.
            if (promotion.BuildStatus_Name != "Active" || promotion.PromotionStatus_Name == "Completed" || stage == null)
            {
                this.CloseModalWindow(refreshParent: true);
                return;
            }

            // The reason is capped at 100 characters, and its placeholder text is reused as the
            // stored reason for a blank entry.
            var txtOverrideReason = new AhTextInput
            {
                Placeholder = "Unspecified",
                MaxLength = 100
            };

            var btnForce = new PostBackButtonLink("Override Deployment as Completed", () =>
            {
                // The typed reason is trimmed, then coalesced with the placeholder "Unspecified"
                // before the promotion is stored as Completed.
                DB.Builds_CompletePromotion(promotion.Promotion_Id, "Completed", txtOverrideReason.Value.Trim().CoalesceString(txtOverrideReason.Placeholder));
                this.CloseModalWindow(refreshParent: true);
            })
            {
                Class = "button solid orange"
            };

            this.MainContent.Add(
                InfoBox.Warning(
                    new H2("Override Promotion Status for " + promotion.PipelineStage_Name),
                    "The deployment did not complete because there was not yet a successful execution. Overriding this status will enable deployments to the next pipeline stage."
                ),
                new SlimFormField("Override reason:", txtOverrideReason),
                new ActionButtonContainer(btnForce, new CloseModalButtonLink())
            );
        }

        /// <summary>
        /// Left empty; access is checked in CreateChildControls once the promotion's build and
        /// stage are loaded.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges() { }
    }
}
