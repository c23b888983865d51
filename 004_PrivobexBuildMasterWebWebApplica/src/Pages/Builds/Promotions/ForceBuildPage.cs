/*
 * Shows a modal form that lets a permitted user force a build's promotion into a named pipeline
 * stage, and optionally deploy it right away. The query-string build id and stage name drive the
 * whole page. CreateChildControls checks the force permission, then builds the comment box,
 * variable prompts and deploy checkbox. The button's async handler promotes the build, then either
 * deploys and opens the execution page or returns to the build overview.
 */
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls.Variables;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Promotions
{
    [ModalPage]
    [PageTitle("Force Build Promotion")]
    [CanonicalUrl("/builds/promote/force")]
    internal sealed class ForceBuildPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public int BuildId { get; set; }
        [QueryStringArgument]
        public string StageName { get; set; }

        /// <summary>
        /// Produces the link to this page; the argument names come from nameof, so they stay in
        /// step with the query-string properties that read them back.
        /// </summary>
        public static string BuildUrl(int buildId, string pipelineStage)
        {
            return HttpArgumentProvider.BuildUrl<ForceBuildPage>(
                Arg(nameof(BuildId), buildId),
                Arg(nameof(StageName), pipelineStage));
        }

        protected override void CreateChildControls()
        {
            var build = new BuildModel(this.BuildId);
            // Permission is checked per build and stage before any control is built; a denied user
            // gets an exception naming the manage-build task and their user name, so the form
            // never renders.
            if (!build.CanPerformForce(this.StageName))
                throw new SecuredTaskDeniedException(BuildMasterSecuredTask.Builds_ManageBuild, Privobex.Security.UserContext.Current.UserInfo.Name);

            var txtComments = new AhTextInput
            {
                Placeholder = "None"
            };

            // Prompt controls for the variables that promotion to this stage asks for; their
            // values are read only when the deploy box is checked.
            var ctlVariablePrompts = VariablePrompts.ForPromotion(build, this.StageName);

            var chkDeploy = new AhCheckboxInput
            {
                LabelText = "Deploy immediately",
                Checked = true
            };

            var btnForce = new PostBackButtonLink
            {
                InnerText = "Force Promotion",
                ClickAsync = async () =>
                {
                    // Passing force: true promotes despite the blocked state; an empty comment box
                    // is sent through NullIf as null rather than an empty string.
                    var promotionId = await build.PromoteBuildAsync(this.StageName, comments: txtComments.Value.NullIf(string.Empty), force: true);
                    if (chkDeploy.Checked)
                    {
                        // Deployment uses the promotion id just returned, so it has to run after
                        // the awaited promotion.
                        var executionId = await build.DeployBuildAsync(promotionId, ctlVariablePrompts.GetVariableValues());
                        BuildMasterServiceMessenger.RunPromotionRequirementVerifierExecuter(build.Build.Build_Id);
                        // Closes the modal and sends the parent to the new execution's progress
                        // page; with the box unchecked, the build overview is shown instead.
                        this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId));
                    }
                    else
                    {
                        this.CloseModalWindow(BuildOverviewPage.BuildUrl(build.Build));
                    }
                }
            };

            this.MainContent.Add(
                InfoBox.Warning(
                    new H2("Force Promotion to " + this.StageName),
                    "Deployment is currently blocked, but you can force a promotion, which will allow a deployment at any time."
                ),
                new SlimFormField("Force comments:", txtComments),
                new SlimFormField("Force options:", chkDeploy),
                ctlVariablePrompts,
                new ActionButtonContainer(btnForce, new CloseModalButtonLink())
            );
        }

        /// <summary>
        /// Left empty; the permission check runs in CreateChildControls, where the build and stage
        /// are known.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges() { }
    }
}
