/*
 * Shows a modal form that creates an issue for an application or, when IssueId is given, edits or
 * deletes an existing one. CreateChildControls first checks the application's configuration and,
 * in edit mode, that the issue exists and was created in BuildMaster. It then builds the inputs,
 * fills them from the stored issue and adds them to the page. The save and delete handlers write
 * through DB and close the modal. When a check fails, ShowError puts an error box in place of the
 * form and the method returns before any field is added.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Issues;

[ModalPage]
[CanonicalUrl("/issues/edit")]
[ApplicationNavigationCategory(PrimaryApplicationNavigationCategory.Settings)]
[SecuredTaskRequired(BuildMasterSecuredTask.Issues_ManageIssues)]
internal sealed class CreateOrEditIssuePage : BuildMasterSimplePage, IApplicationHandler
{
    [QueryStringArgument(IsOptional = true)]
    public string ReleaseNumber { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public string BuildNumber { get; set; }

    /// <summary>
    /// A null IssueId selects create mode and any value selects edit mode; this one check sets the
    /// title, the save button's text, the save branch and whether Delete is shown.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? IssueId { get; set; }

    public ApplicationId ApplicationId { get; set; }

    /// <summary>
    /// Every argument after the application is optional, so BuildUrl(applicationId) alone leads to
    /// create mode with no release preselected.
    /// </summary>
    public static string BuildUrl(ApplicationId applicationId, string releaseNumber = null, string buildNumber = null, int? issueId = null)
    {
        return BuildUrlBase<CreateOrEditIssuePage>(applicationId,
            Arg("ReleaseNumber", releaseNumber),
            Arg("BuildNumber", buildNumber),
            Arg("IssueId", issueId)
        );
    }

    protected override void CreateChildControls()
    {
        this.Title = this.IssueId == null ? "Create Issue" : "Edit Issue";

        var app = ApplicationCache.GetApplication(this.ApplicationId);
        // TryCreate can return null, and the default configuration takes its place, so appConfig
        // is never null when AllowBuildMasterIssues is read.
        var appConfig = ApplicationConfiguration.TryCreate(app) ?? new ApplicationConfiguration();

        // Only creation is blocked by this setting; an existing issue can still be opened for
        // editing.
        if (this.IssueId == null && !appConfig.AllowBuildMasterIssues)
        {
            this.ShowError("This application does not allow creating BuildMaster issues.");
            return;
        }

        // The autocomplete values are only suggestions, so any type text can be saved.
        var txtType = new AhTextInput { AutoCompleteValues = ["Bug", "Feature", "Task"] };
        var txtTitle = new AhTextInput { Required = true };
        var txtDescription = new AhTextArea { Rows = 6 };
        // Every application release is offered, listed under the text "(unassigned)", so the issue
        // can be left without a release; the query-string ReleaseNumber is only the first choice
        // and is replaced in edit mode.
        var ctlRelease = new ReleasePicker
        {
            ApplicationId = this.ApplicationId.Id,
            SelectedReleaseNumber = this.ReleaseNumber,
            OnlyActiveReleases = true,
            AllowAllReleases = true,
            AllReleasesText = "(unassigned)"
        };
        var chkClosed = new AhCheckboxInput { LabelText = "Closed" };

        var btnSave = new PostBackButtonLink { InnerText = this.IssueId == null ? "Create Issue" : "Save Issue" };
        // The handler reads the controls when the button is clicked, so it saves what the user
        // entered rather than the values loaded further down.
        btnSave.Click = () =>
        {
            // The picker gives a release number, and this looks up its id; when no release
            // matches, such as for "(unassigned)", the ?. gives null and the issue is stored with
            // no release.
            var releaseId = DB.Releases_GetReleaseSlim(this.ApplicationId, ctlRelease.SelectedValue)?.Release_Id;

            if (this.IssueId != null)
            {
                DB.Issues_UpdateIssue(
                    this.ApplicationId,
                    this.IssueId,
                    releaseId,
                    txtType.Value,
                    txtTitle.Value,
                    txtDescription.Value,
                    chkClosed.Checked
                );
            }
            else
            {
                DB.Issues_CreateIssue(
                    this.ApplicationId,
                    releaseId,
                    txtType.Value,
                    txtTitle.Value,
                    txtDescription.Value,
                    chkClosed.Checked
                );
            }

            this.CloseModalWindow();
        };

        if (this.IssueId != null)
        {
            // Edit mode loads the issue and puts its stored values into the controls in place of
            // their defaults.
            var issue = DB.Issues_GetIssue(this.ApplicationId, this.IssueId);
            if (issue == null)
            {
                this.ShowError("The specified issue could not be found.");
                return;
            }
            else if (issue.BuildMasterIssue_Indicator != true)
            {
                this.ShowError("Issues synchronized from an external issue tracker cannot be edited.");
                return;
            }

            ctlRelease.SelectedReleaseNumber = issue.Release_Number;
            txtType.Value = issue.Type_Text;
            txtTitle.Value = issue.Title_Text;
            txtDescription.Value = issue.Description_Text;
            // A null Closed_Indicator leaves the box unchecked.
            chkClosed.Checked = issue.Closed_Indicator == true;
        }

        this.MainContent.Add(
            new SlimFormField("Release:", ctlRelease),
            new SlimFormField("Type:", txtType)
            {
                HelpText = "The type of the issue is typically Bug, Feature, or Task, but may be any value. This field is used primarily for filtering purposes."
            },
            new SlimFormField("Issue title:", txtTitle),
            new SlimFormField("Issue description:", txtDescription),
            new SlimFormField("Status:", chkClosed)
            {
                Visible = WebUserContext.CanPerformTask(
                    BuildMasterSecuredTask.Issues_ManageIssues,
                    applicationId: this.ApplicationId
                )
            },
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new PostBackButtonLink("Delete", () =>
                    {
                        // This handler can run only in edit mode, because its container is hidden
                        // when IssueId is null.
                        DB.Issues_DeleteIssue(this.ApplicationId, this.IssueId);
                        this.CloseModalWindow();
                    }) { Solid = false, Color = ButtonColor.Red }
                ) { Visible = this.IssueId != null },
                btnSave,
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Adds the error and a Close button to MainContent; callers must return right after it so the
    /// form is not added below the error.
    /// </summary>
    private void ShowError(params object[] content)
    {
        this.MainContent.Add(
            new InfoBox(
                InfoBoxType.Error,
                new Div(content)
            ),
            new ActionButtonContainer(
                new CloseModalButtonLink { InnerText = "Close" }
            )
        );
    }
}
