/*
 * Shows the manual approval requirements of one pipeline stage for a build and lets users add or
 * remove approvals through post-back events. The constructor builds a list item per requirement
 * with an icon state, a comment box and the approvals already received, plus a hidden input that
 * the client script fills with the chosen requirement's index. On post-back, SetValues stores that
 * index on the hidden input, and ProcessEventAsync then reads it for "add", or takes an approval
 * id for "delete". After either event the promotion dispatcher is run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Users;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds;

public sealed class ManualApprovalChecklist : SimplePageControl, IMandatoryClientIdPolicyContainer, ISimpleEventProcessor, ISimplePostControl
{
    private readonly Div divContainer;
    private readonly Ul ulItems;
    private readonly Element hdnSelectedIndex;
    private readonly BuildModel model;
    private readonly PipelineStage stage;
    private readonly bool canManage;

    /// <summary>
    /// Side-by-side stylesheet, its dark-mode variant only when the user has dark mode on, then the
    /// script.
    /// </summary>
    protected override IEnumerable<Privobex.Web.ClientResources.ClientResource> GetClientResources()
    {
        yield return this.GetSideBySideStyleSheetResource();
        if (UserConfig.DarkMode)
            yield return this.GetSideBySideDarkModeStyleSheetResource();
        yield return this.GetSideBySideJavaScriptResource();
    }

    public ManualApprovalChecklist(BuildModel model, PipelineStage stage)
    {
        this.model = model;
        this.stage = stage;

        // Computed once per control. It lets the user delete anyone's approval, both in the
        // rendered delete buttons and in the delete event check.
        this.canManage = UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Builds_DeployBuild, applicationId: this.model.Build.Application_Id);

        this.hdnSelectedIndex = new Element("input");
        this.hdnSelectedIndex.Attributes["type"] = "hidden";

        // The list and the "no manual approvals" paragraph have opposite visibility, so exactly
        // one shows.
        this.ulItems = new Ul { Visible = stage.Gate.HasManualApprovals };
        this.CreateItems();

        this.divContainer = new Div(
            this.ulItems,
            new P("No manual approvals are configured for this stage.") { Visible = !stage.Gate.HasManualApprovals },
            this.hdnSelectedIndex
        ) { Class = "manual-approval-checklist" };

        this.Controls.Add(
            this.divContainer,
            new JQueryInvocation(this.divContainer, "ManualApprovalChecklist")
        );
    }

    private void CreateItems()
    {
        foreach (var approval in this.model.GetManualApprovalStatus(this.stage))
        {
            var icon = new Span { Class = "icon" };
            // An approval already met shows as approved, even if the user could also approve it.
            if (approval.IsMet)
                icon.Classes.Add("approved");
            else if (approval.CanApprove(UserContext.Current.UserInfo))
                icon.Classes.Add("can-approve");

            var comments = new AhTextInput { Placeholder = "approval comments (optional)" };

            var approvalsDivs = approval.ApprovalsReceived.Select(
                received =>
                {
                    var deleteDiv = new Div { Class = "delete" };
                    deleteDiv.Attributes.Add("data-id", received.Approval_Id.ToString());
                    // Delete is offered on your own approvals (exact, case-sensitive name match)
                    // or to users who can manage.
                    deleteDiv.Visible = string.Equals(received.User_Name, UserContext.Current.UserInfo.Name) || this.canManage;

                    return new Div(
                        deleteDiv,
                        new Div("approved by ", new Span(received.User_Name) { Class = "username" }, " on ", new Span(WUtil.FormatUtcDateTime(received.Received_Date, DateTimeFormat.DateAndTime)) { Class = "approvaltime" }) { Class = "description" },
                        new Div(received.Comments_Text) { Class = "comments" }
                    ) { Class = "approval" };
                }
            );

            this.ulItems.Controls.Add(
                new Li(
                    icon,
                    approval.RequirementDescription,
                    comments,
                    approvalsDivs
                )
            );
        }
    }

    System.Threading.Tasks.Task ISimpleEventProcessor.ProcessEventAsync(string? eventName, string? eventArgument)
    {
        if (eventName == "delete")
        {
            // The event argument is parsed as an approval id. An id not among this build's
            // received approvals deletes nothing.
            var receivedApproval = this.model.BuildApprovalsReceived.FirstOrDefault(a => a.Approval_Id == AH.ParseInt(eventArgument));
            // Re-checks the same ownership-or-manage rule as the button visibility before
            // deleting.
            if (receivedApproval != null && (string.Equals(receivedApproval.User_Name, UserContext.Current.UserInfo.Name) || this.canManage))
                DB.Promotions_DeleteApproval(receivedApproval.Approval_Id);
        }
        else if (eventName == "add")
        {
            // Requires SetValues to have stored integer text on the hidden input; otherwise
            // int.Parse throws.
            int index = int.Parse(this.hdnSelectedIndex.Attributes["value"]);
            var approvalStatuses = this.model.GetManualApprovalStatus(this.stage);
            // An index at or past the number of requirements is ignored.
            if (approvalStatuses.Count > index)
            {
                var approval = approvalStatuses[index];
                if (approval.CanApprove(UserContext.Current.UserInfo))
                {
                    // Records the approval against the build, stage and requirement index, storing
                    // the requirement text and the event argument as the user's comments.
                    DB.Promotions_AddApproval(this.model.Build.Build_Id, this.stage.Name, index, "MW", UserContext.Current.UserInfo.Name, this.model.GetManualApprovalStatus(this.stage)[int.Parse(this.hdnSelectedIndex.Attributes["value"])].RequirementDescription, eventArgument);
                }
            }
        }
        else
        {
            // Any event name other than "delete" or "add" is rejected with the name as the
            // message.
            throw new InvalidOperationException(eventName);
        }

        // Runs even when nothing was added or deleted.
        BuildMasterServiceMessenger.RunExecuter("Scheduled Promotion Dispatcher", null);
        return System.Threading.Tasks.Task.CompletedTask;
    }

    /// <summary>
    /// The required client id lives on the container div, which the jQuery invocation targets.
    /// </summary>
    string IMandatoryClientIdPolicyContainer.ID { get => this.divContainer.ID; set => this.divContainer.ID = value; }
    bool? IMandatoryClientIdPolicyContainer.IsIdRequired => true;
    /// <summary>
    /// The hidden input's name serves as the post key, so its posted value returns through
    /// SetValues.
    /// </summary>
    string? ISimplePostControl.Key { get => this.hdnSelectedIndex.Attributes["name"]; set => this.hdnSelectedIndex.Attributes["name"] = value; }
    /// <summary>
    /// Only the first posted value is kept; no values leaves the attribute null.
    /// </summary>
    void ISimplePostControl.SetValues(string?[]? values) => this.hdnSelectedIndex.Attributes["value"] = values?.FirstOrDefault();
}
