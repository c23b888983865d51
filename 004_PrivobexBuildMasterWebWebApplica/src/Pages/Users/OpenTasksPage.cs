/*
 * Lists the manual actions of in-progress executions that are still open and assigned to the
 * signed-in user, either directly or through a group, with the oldest first. Each action becomes a
 * bordered table with links to its application, release, build and execution, plus a Mark Complete
 * button. That button calls CompleteManualAction over AJAX with the execution id and action
 * sequence. The handler repeats the assignment check before it updates the action. When no action
 * qualifies, an information box takes the place of the list.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Users;

[PageTitle("My Tasks")]
[CanonicalUrl("/users/open-tasks")]
internal sealed class OpenTasksPage : BuildMasterSimplePage, IPrivilegesValidator
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<OpenTasksPage>();

    protected override void CreateChildControls()
    {
        // Holds one box per task. It is given an id so that each Mark Complete link can name it in
        // UpdateOnClose as the control to update after the action runs.
        var stack = new ContentContainer
        {
            IsIdRequired = true
        };
        this.MainContent.Add(
            new BreadcrumbBanner
            {
                { "System Overview", BuildMasterOverviewPage.BuildUrl() },
                "My Tasks"
            },
            stack
        );

        var currentUser = WebUserContext.UserInfo;
        // Completed actions are filtered out before the assignment test, so the principal lookup
        // runs only for open actions. Ordering by start date puts the longest-waiting task at the
        // top.
        foreach (var action in
            DB.Context.Default.Executions_GetManualActionsInProgress()
            .Where(a => !a.ActionComplete_Indicator && IsManualActionAssignedToUser(a, currentUser))
            .OrderBy(a => a.ActionStarted_Date)
        )
        {
            // The button carries this action's execution id and sequence, so the AJAX handler
            // receives the exact pair that identifies this row.
            var completeLink = new ActionButtonLink(
                ActionHandlerDirective.Create<int, int>(CompleteManualAction, action.Execution_Id, action.ManualAction_Sequence),
                "Mark Complete"
            )
            {
                UpdateOnClose = stack
            };

            // Application and release may be absent. Their links are hidden when the id is null,
            // and the 0 fallbacks only give the URL builders a value. The build and execution
            // links are always shown. A blank description is shown as italic "not specified".
            stack.Controls.Add(
                new BorderBox(
                    new StyledTable(
                        new StyledTableHeaderRow(
                            new StyledTableHeaderCell(action.Task_Name) { ColumnSpan = 2 }
                        ),
                        new StyledTableRow(
                            new StyledTableCell("Opened On") { Width = 150 },
                            new StyledTableCell(WUtil.FormatUtcDateTime(action.ActionStarted_Date))
                        ),
                        new StyledTableRow(
                            new StyledTableCell("Application"),
                            new SecuredLink
                            {
                                InnerText = action.Application_Name,
                                Href = ApplicationOverviewPage.BuildUrl(action.Application_Id ?? 0),
                                Tasks = [BuildMasterSecuredTask.Applications_ViewApplication],
                                ApplicationId = action.Application_Id,
                                Visible = action.Application_Id != null
                            }
                        ),
                        new StyledTableRow(
                            new StyledTableCell("Release"),
                            new SecuredLink
                            {
                                InnerText = action.Release_Name,
                                Href = ReleaseOverviewPage.BuildUrl((ApplicationId)(action.Application_Id ?? 0), action.Release_Id ?? 0),
                                Tasks = [BuildMasterSecuredTask.Applications_ViewApplication],
                                ApplicationId = action.Application_Id,
                                Visible = action.Release_Id != null
                            }
                        ),
                        new StyledTableRow(
                            new StyledTableCell("Build"),
                            new SecuredLink
                            {
                                InnerText = action.Build_Number,
                                Href = BuildOverviewPage.BuildUrl(action),
                                Tasks = [BuildMasterSecuredTask.Applications_ViewApplication],
                                ApplicationId = action.Application_Id
                            }
                        ),
                        new StyledTableRow(
                            new StyledTableCell("Execution"),
                            new SecuredLink
                            {
                                InnerText = action.Execution_Id.ToString(),
                                Href = ExecutionInProgressPage.BuildUrl(action.Execution_Id),
                                Tasks = [BuildMasterSecuredTask.Executions_ViewExecution],
                                ApplicationId = action.Application_Id
                            }
                        ),
                        new StyledTableRow(
                            new StyledTableCell("Task Description"),
                            string.IsNullOrWhiteSpace(action.Task_Description) ? new I("not specified") : action.Task_Description
                        ),
                        new StyledTableRow(new StyledTableCell(new ActionButtonContainer(completeLink))
                        {
                            ColumnSpan = 2
                        })
                    )
                )
            );
        }

        // At this point the stack holds only action boxes, so an empty stack means that no action
        // passed the filter.
        if (!stack.Controls.Any())
        {
            stack.Controls.Add(
                new InfoBox(
                    InfoBoxType.Information,
                    new P("There are no manual actions requiring your attention at this time.")
                )
            );
        }
    }

    /// <summary>
    /// Looks up the assignee name as a user first and, only if no user matches, as a group. A user
    /// assignee matches when it equals WebUserContext.UserInfo. A group assignee matches when that
    /// user is a member of the group by name. A name that resolves to neither returns false.
    /// </summary>
    private static bool IsManualActionAssignedToUser(ManualActionsInProgress_Extended action, IUserDirectoryUser user)
    {
        var ass = action.AssignedTo_Principal_Name;
        var principal = (IUserDirectoryPrincipal)WebSecurity.GetUser(ass) ?? WebSecurity.GetGroup(ass);

        if (principal is IUserDirectoryUser principalUser && principalUser.Equals(WebUserContext.UserInfo))
            return true;

        return principal is IUserDirectoryGroup principalGroup && WebUserContext.UserInfo.IsMemberOfGroup(principalGroup.Name);
    }

    /// <summary>
    /// Runs on the AJAX request from a Mark Complete button. It finds the action again by execution
    /// id and sequence. Nothing is written if the action no longer appears among the in-progress
    /// actions or is not assigned to the current user, so a stale request changes nothing.
    /// </summary>
    [AjaxMethod]
    private static void CompleteManualAction(int executionId, int actionSequence)
    {
        var action = DB.Executions_GetManualActionsInProgress()
            .Where(a => a.Execution_Id == executionId && a.ManualAction_Sequence == actionSequence)
            .FirstOrDefault();

        if (action == null || !IsManualActionAssignedToUser(action, WebUserContext.UserInfo))
            return;

        // The current user's name is passed along with the same execution id and sequence that
        // located the action.
        DB.Executions_CreateOrUpdateManualAction(executionId, WebUserContext.UserInfo.Name, null, null, null, actionSequence);
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}
