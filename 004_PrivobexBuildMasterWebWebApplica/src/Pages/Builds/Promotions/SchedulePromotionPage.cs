/*
 * Builds a modal form that promotes a build to a stage, or schedules that promotion, for the
 * BuildId and StageName query arguments. It first checks deploy rights, then asks CanPromoteAsync
 * whether the stage can be entered now. The answer picks both the dropdown options and the header
 * box. On click, "never" promotes without deploying. Any other choice stores a scheduled promotion
 * with a UTC time through DB.Promotions_SchedulePromotion. An inline script shows the date fields
 * only for "later".
 */
using System;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Web.WebApplication.Controls.Variables;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Web.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Promotions
{
    /// <summary>
    /// Modal popup that allows users to either promote a build or schedule a deployment.
    /// </summary>
    [ModalPage]
    [PageTitle("Schedule Build Promotion")]
    [CanonicalUrl("/builds/promote/schedule")]
    internal sealed class SchedulePromotionPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public int BuildId { get; set; }
        [QueryStringArgument]
        public string StageName { get; set; }

        /// <summary>
        /// Both arguments are written under the property names so QueryStringArgument binding picks
        /// them up.
        /// </summary>
        public static string BuildUrl(int buildId, string pipelineStage) => BuildUrl<SchedulePromotionPage>( Arg(nameof(BuildId), buildId), Arg(nameof(StageName), pipelineStage));

        protected override async Task CreateChildControlsAsync()
        {
            var build = new BuildModel(this.BuildId);
            if (!build.CanPerformDeploy(this.StageName))
            {
                throw new SecuredTaskDeniedException(BuildMasterSecuredTask.Builds_DeployBuild, UserContext.Current.UserInfo.Name);
            }

            // If true, the options are "later" (default) and "never"; if false, they are "now"
            // (default) and "later", so "never" can only be chosen when promotion is allowed now.
            var canPromote = await build.CanPromoteAsync(this.StageName);
            var ddlOptions = new SelectList { IsIdRequired = true };
            if (canPromote)
            {
                ddlOptions.Items.Add(new SelectListItem("Deploy at a specific time...", "later", true));
                ddlOptions.Items.Add(new SelectListItem("Do not deploy (advance to next stage only)", "never"));
            }
            else
            {
                ddlOptions.Items.Add(new SelectListItem("Immediately when all approval requirements are met", "now", true));
                ddlOptions.Items.Add(new SelectListItem("Once all approval requirements are met and the specified date and time have passed...", "later"));
            }

            var txtPromotionDate = new AhDateInput { Value = DateOnly.FromDateTime(DateTime.Now) };
            var txtPromotionTime = new TimePicker { Time = TimeOnly.FromDateTime(DateTime.Now) };
            var txtComments = new AhTextInput { Placeholder = "None" };
            var ctlVariablePrompts = VariablePrompts.ForPromotion(build, StageName);

            var btnContinue = new PostBackButtonLink
            {
                InnerText = "Schedule Promotion",
                ClickAsync = async () =>
                {
                    // Promotes directly with force off. Comments are passed untrimmed here, and an
                    // empty string becomes null.
                    if (canPromote && ddlOptions.SelectedValue == "never")
                    {
                        await build.PromoteBuildAsync(
                            stageName: this.StageName,
                            comments: txtComments.Value.NullIf(string.Empty),
                            force: false
                        );
                    }
                    else
                    {
                        // "now" uses the current UTC time. It has Kind Utc, so the later
                        // ToUniversalTime call leaves it unchanged.
                        DateTime? scheduleDate = DateTime.UtcNow;
                        if (ddlOptions.SelectedValue == "later")
                        {
                            // An empty time falls back to midnight. The combined value has Kind
                            // Unspecified, so ToUniversalTime treats it as server local time:
                            // 10:00 entered on a UTC+2 server is stored as 08:00 UTC.
                            scheduleDate = (txtPromotionDate.Value?.ToDateTime(txtPromotionTime.Time ?? TimeOnly.MinValue));
                        }

                        // Comments are trimmed first, so whitespace-only input is stored as null.
                        DB.Promotions_SchedulePromotion(
                            this.BuildId,
                            this.StageName,
                            scheduleDate!.Value.ToUniversalTime(),
                            txtComments.Value.Trim().NullIf(string.Empty),
                            variables: ctlVariablePrompts.GetVariablesXml()
                        );
                    }

                    // Closes without a redirect URL, unlike the execution page.
                    this.CloseModalWindow();
                }
            };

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
                    w.Write("t();s.change(t);");
                })
            );

            // The header reflects canPromote; when blocked, it explains that the promotion will
            // wait for the requirements to be met.
            MainContent.Add(
                canPromote ? InfoBox.Success(new H2($"Ready for deployment to {StageName}")) : InfoBox.Warning(new H2($"Deployment to {StageName} is blocked"), "However, you can schedule a deployment to occur as soon as all requirements are met."),
                new SlimFormField("Schedule options:", ddlOptions),
                ctlDateContainer,
                new SlimFormField("Comments:", txtComments),
                ctlVariablePrompts,
                new ActionButtonContainer(btnContinue, new CloseModalButtonLink())
            );
        }

        /// <summary>
        /// Left empty: the permission check happens in CreateChildControlsAsync.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
