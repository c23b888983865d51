/*
 * Modal page showing one issue's details. It loads the issue by application and ID and builds a
 * status block. For built-in issues that the user may manage, it adds a post-back link that closes
 * or re-opens the issue and then reloads the page, plus an Edit button. The displayed ID links out
 * to the remote tracker when the issue carries a URL.
 */
using System;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Issues;

[PageTitle("View Issue")]
[ModalPage(MinimumWidth = 700, MinimumHeight = 500)]
[CanonicalUrl("/issues/view")]
[SecuredTaskRequired(BuildMasterSecuredTask.Issues_ViewIssues)]
internal sealed class ViewIssuePage : BuildMasterSimplePage, IApplicationHandler
{
    public static string BuildUrl(ApplicationId applicationId, int issueId) => BuildUrlBase<ViewIssuePage>(applicationId, Arg(nameof(IssueId), issueId));

    [QueryStringArgument]
    public int IssueId { get; set; }

    public ApplicationId ApplicationId { get; set; }

    protected override void CreateChildControls()
    {
        // A missing issue throws instead of rendering empty fields.
        var issue = DB.Issues_GetIssue(this.ApplicationId, this.IssueId) ?? throw new ArgumentException("IssueId");
        // Only built-in issues can be toggled or edited here, and only by users with manage rights
        // for this application.
        bool canChangeStatus = issue.BuildMasterIssue_Indicator
            && User.CanPerformTask(BuildMasterSecuredTask.Issues_ManageIssues, applicationId: this.ApplicationId);

        // The tracker's own status text wins; otherwise the closed flag gives "Closed" or "Open".
        var status = issue.IssueTracker_IssueStatus_Text ?? (issue.Closed_Indicator ? "Closed" : "Open");
        // Declared as object so it can later be replaced by a wrapper control; the cast below runs
        // before that, while it is still an InfoBlock.
        object statusControl = issue.Closed_Indicator
            ? InfoBlock.Success($"{status} on {WUtil.FormatUtcDateTime(issue.ClosedOn_Date)}")
            : InfoBlock.Info(status);
        ((InfoBlock)statusControl).Solid = false;

        if (canChangeStatus)
        {
            // The label and the action both follow the state loaded at render time.
            var toggle = new PostBackButtonLink(issue.Closed_Indicator ? "[re-open]" : "[close]", () =>
            {
                if (issue.Closed_Indicator)
                    DB.Issues_ReopenIssue(this.ApplicationId, this.IssueId);
                else
                    DB.Issues_CloseIssue(this.ApplicationId, this.IssueId);

                // Redirecting to the same raw URL reloads the page, so the status and label
                // reflect the change.
                this.Context.Response.Redirect(this.Context.Request.RawUrl);
            });
            toggle.Class = "";

            statusControl = new SimplePageControl(statusControl, toggle);
        }

        // The tracker's ID is preferred; a built-in issue with Issue_Id 42 shows "#42" and the
        // title "View Issue #42".
        object issueIdDisplay = issue.IssueTracker_IssueId_Text ?? $"#{issue.Issue_Id}";
        // The title is set while the display value is still plain text, before it may become a
        // control below.
        this.Title = $"View Issue {issueIdDisplay}";

        if (!string.IsNullOrEmpty(issue.IssueTracker_IssueUrl_Text))
        {
            // Deep-link out to the remote issue without leaving BuildMaster, in a new tab.
            issueIdDisplay = new SimplePageControl(issueIdDisplay, " ", new A(issue.IssueTracker_IssueUrl_Text, "[view on issue tracker]") { Target = "_blank" });
        }

        this.MainContent.Add(
            new SlimFormField("Issue ID:", issueIdDisplay),
            new SlimFormField("Type", issue.Type_Text ?? "") { Visible = issue.Type_Text != null },
            new SlimFormField("Title:", issue.Title_Text),
            new SlimFormField("Created:", WUtil.FormatFriendlyUserActionTime(issue.CreatedBy_User_Name, issue.CreatedOn_Date)),
            new SlimFormField("Status:", statusControl),
            new SlimFormField("Last pulled:", WUtil.FormatUtcDateTime(issue.IssueTracker_LastSync_Date)) { Visible = issue.IssueTracker_LastSync_Date.HasValue },
            new SlimFormField("Description:", new LiteralHtml(System.Net.WebUtility.HtmlEncode(issue.Description_Text ?? ""))) { Visible = !string.IsNullOrEmpty(issue.Description_Text) },
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(CreateOrEditIssuePage.BuildUrl(this.ApplicationId, null, null, this.IssueId), "Edit Issue")
                    {
                        Visible = canChangeStatus,
                        Solid = false,
                        Color = ButtonColor.Secondary
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}
