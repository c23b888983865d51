/*
 * Shows a modal form for changing one build's status, loading the build named by the query-string
 * BuildId. The dropdown lists every status except the current one, plus two release checkboxes. On
 * postback, the chosen status decides whether build-completion handling runs and whether the
 * linked release's status is also changed. The new build status is then written and the modal
 * closes.
 */
#nullable enable
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Pipelines.Events;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Tables = Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds;

[ModalPage]
[CanonicalUrl("/builds/edit-status")]
[SecuredTaskRequired(BuildMasterSecuredTask.Builds_ManageBuild)]
internal sealed class EditBuildStatusPage : BuildMasterSimplePage, ISecuredByApplication
{
    /// <summary>
    /// The lookup is deferred because BuildId is only bound from the query string after
    /// construction. It then runs at most once, however often Build is read.
    /// </summary>
    private readonly Lazy<Tables.Builds_Extended?> buildLazy;

    public EditBuildStatusPage()
    {
        this.buildLazy = new Lazy<Tables.Builds_Extended?>(() => DB.Builds_GetBuildById(this.BuildId));
    }

    [QueryStringArgument]
    public int BuildId { get; set; }

    public Tables.Builds_Extended? Build => this.buildLazy.Value;

    /// <summary>
    /// The application used for the security check comes from the loaded build, so a BuildId that
    /// matches no build fails with a null dereference here.
    /// </summary>
    ApplicationId ISecuredByApplication.ApplicationId => this.Build!.Application_Id;

    public static string BuildUrl(int buildId)
    {
        return BuildUrl<EditBuildStatusPage>(
            Arg(nameof(BuildId), buildId)
        );
    }

    protected override void CreateChildControls()
    {
        var build = this.Build!;
        bool hasRelease = this.Build!.Release_Id.HasValue;

        this.Title = $"Edit Build {build.Build_Number} Status";

        // The leading empty option means nothing is selected by default. Excluding the current
        // status keeps a no-op choice out of the list.
        var ddlStatus = new Select(
            new Option(),
            BuildStatus.GetValues()
                .Where(v => v != build.BuildStatus_Name)
                .Select(v => new Option(BuildStatus.GetName(v), v))
        );

        var chkDeployRelease = new AhCheckboxInput("Set Release Status to Deployed (recommended)")
        {
            Checked = true,
        };

        var chkReactivateRelease = new AhCheckboxInput("Set Release Status to Active (recommended)")
        {
            Checked = true,
        };

        var btnFinish = new PostBackButtonLink(
            "Change Status",
            async () =>
            {
                BuildStatus.Validate(ddlStatus.SelectedValue);
                // An empty selection, or one equal to the current status, closes the modal without
                // touching the database.
                if (string.IsNullOrEmpty(ddlStatus.SelectedValue) || build.BuildStatus_Name == ddlStatus.SelectedValue)
                {
                    this.CloseModalWindow();
                    return;
                }
                // For Deployed, the PipelineComplete completion handling runs before the build row
                // is updated. The release is marked Deployed only when the build has a release and
                // the box stays checked.
                if (ddlStatus.SelectedValue == BuildStatus.Deployed)
                {
                    await BuildModel.HandleBuildCompletionAsync(build, null, PipelineEvent.PipelineComplete);
                    if(hasRelease && chkDeployRelease.Checked)
                        DB.AdminEdit_UpdateReleaseStatus(build.Application_Id, build.Release_Number, ReleaseStatus.Deployed);
                }
                else if (ddlStatus.SelectedValue == BuildStatus.Active)
                {
                    // Active raises no pipeline event; it can only reactivate the release.
                    if (hasRelease && chkReactivateRelease.Checked)
                        DB.AdminEdit_UpdateReleaseStatus(build.Application_Id, build.Release_Number, ReleaseStatus.Active);
                }
                else if (ddlStatus.SelectedValue == BuildStatus.Rejected)
                {
                    await BuildModel.HandleBuildCompletionAsync(build, null, PipelineEvent.PipelineRejected);
                }

                // Written last for every status that reaches this point, including ones matched by
                // none of the branches above.
                DB.AdminEdit_UpdateBuildStatus(build.Build_Id, ddlStatus.SelectedValue);

                this.CloseModalWindow();
            }
        );

        // The warning appears only when the build belongs to a pipeline or a release.
        if ((build.Pipeline_Name != null) || hasRelease)
            this.MainContent.Add(InfoBox.Warning("Changing a build's status may have unintentional effects, such as having multiple builds being deployed, ", "active builds on a canceled release, etc. "));

        // The checkbox group is hidden entirely for builds without a release. Each checkbox is
        // shown only while the dropdown holds its matching status.
        this.MainContent.Add(
            new SlimFormField("Current status:", build.BuildStatus_Name),
            new SlimFormField("New status:",
                ddlStatus,
                new SimplePageControl([
                    new Hideable(new Div(chkDeployRelease)) { Hideable.ShowIf(ddlStatus, BuildStatus.Deployed) },
                    new Hideable(new Div(chkReactivateRelease)) { Hideable.ShowIf(ddlStatus, BuildStatus.Active) },
                ]){Visible = hasRelease}
            ),
            new ActionButtonContainer(
                btnFinish,
                new CloseModalButtonLink()
            )
        );
    }
}
