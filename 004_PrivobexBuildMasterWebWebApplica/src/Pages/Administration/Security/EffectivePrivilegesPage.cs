/*
 * Shows which secured tasks a chosen user, group or built-in principal holds in a chosen
 * application and environment. A type dropdown shows either the user search box or the group
 * search box, and each box queries the security directory as the user types. When the View
 * Privileges button posts back, the choice becomes a user record. That record and the parsed
 * application and environment IDs go to a TaskChecker. The resulting tasks are listed by name in
 * the results container, or a no-privileges message is added instead.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Enumerable = System.Linq.Enumerable;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security;

/// <summary>
/// Only users who may manage security can open this modal page.
/// </summary>
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
[PageTitle("View Effective Privileges")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
[CanonicalUrl("/administration/security/privileges/view-effective")]
internal sealed class EffectivePrivilegesPage : BuildMasterSimplePage
{
    /// <summary>
    /// Read from the query string when present; BuildUrl writes it under the same name.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string? UserName { get; set; }

    public static string BuildUrl(string? userName = null) => HttpArgumentProvider.BuildUrl<EffectivePrivilegesPage>(Arg(nameof(UserName), userName));

    protected override void CreateChildControls()
    {
        // A single checker is built per page render and captured by the postback handler below.
        var checker = new TaskChecker();

        // "U" and "G" switch on the user or group search field; the other three options use the
        // built-in principals' names as values, which the handler below compares against.
        var ddlUserGroup = new Select(
            new Option("Specific User...", "U"),
            new Option("Specific Group...", "G"),
            new Option("All Users (Everyone)", UserDirectory.EveryoneGroup.Name),
            new Option("Logged-in Users (Authenticated)", UserDirectory.AuthenticatedGroup.Name),
            new Option("Anonymous", UserDirectory.AnonymousUser.Name)
        );

        var ddlUser = new Select2
        {
            GetOptionsAsync = (searchTerm, context) =>
            {
                // Strip domain, if specified, to support searching just on the account name.
                if (searchTerm?.Contains('@') == true)
                    searchTerm = searchTerm[..searchTerm.IndexOf('@')];

                // The matches are materialized into a list before being wrapped as an async
                // sequence, so the directory is queried once per search.
                var users = WebSecurity.FindUsers(searchTerm).ToList();
                return users.Select(u => new Option(u.Name, u.Name)).ToAsyncEnumerable();
            }
        };
        var ddlGroup = new Select2
        {
            GetOptionsAsync = (searchTerm, context) =>
            {
                // Strip domain, if specified, to support searching just on the account name.
                if (searchTerm?.Contains('@') == true)
                    searchTerm = searchTerm[..searchTerm.IndexOf('@')];

                var groups = WebSecurity.FindGroups(searchTerm).ToList();
                return groups.Select(g => new Option(g.Name, g.Name)).ToAsyncEnumerable();
            }
        };
        var colEnvironments = DB.Environments_GetEnvironments();
        // The empty-valued "(any)" entry comes first, so with nothing chosen the handler passes an
        // empty string to AH.ParseInt.
        var ddlEnvironment = new Select2(
            new Option("(any)", "")
        );
        ddlEnvironment.Items.AddRange(colEnvironments.Select(f => new Option(f.Environment_Name, f.Environment_Id.ToString())).ToArray());

        // === Role === //
        var colRoles = DB.Security_GetRoles();
        var ctlRoles = new TagTextBox2(colRoles.Select(r => r.Role_Name).OrderBy(r => r))
        {
        };

        // === Applications === //
        var projects = ApplicationCache.GetApplications();
        // Option values are application IDs as text, parsed back into numbers when the button
        // runs.
        var ddlApplication = new Select2(projects.Select(a => new Option(a.Application_Name, a.Application_Id.ToString())));

        // Results are added here on each button press.
        var ctlContainer = new Div
        {
            ID = "ctlContainer",
            Style = "margin-top: 10px;"
        };

        // The user field is visible only while "U" is selected, and the group field only while "G"
        // is.
        this.MainContent.Add(
            new SlimFormField(new LiteralHtml("Type:"), ddlUserGroup),
            new Hideable(new SlimFormField("User:", ddlUser))
            {
                Hideable.ShowIf(ddlUserGroup, "U")
            },
            new Hideable(new SlimFormField("Group:", ddlGroup))
            {
                Hideable.ShowIf(ddlUserGroup, "G")
            },
            new SlimFormField("Application or group:", ddlApplication),
            new SlimFormField("Environment:", ddlEnvironment),
            ctlContainer,
            new ActionButtonContainer(
                new PostBackButtonLink("View Privileges", () =>
                {
                    IEnumerable<BuildMasterSecuredTask> applicableTasks;
                    if (ddlUserGroup.SelectedValue == "U")
                    {
                        var data = WebSecurity.GetUser(ddlUser.SelectedValue);
                        // A name the directory cannot resolve adds the no-privileges message and
                        // stops before any check.
                        if (data == null)
                        {
                            ctlContainer.Controls.Add(new P("No privileges for the specified context."));
                            return;
                        }

                        applicableTasks = checker.GetEffectivePrivileges(data, AH.ParseInt(ddlApplication.SelectedValue), AH.ParseInt(ddlEnvironment.SelectedValue));
                    }
                    else if (ddlUserGroup.SelectedValue == "G")
                    {
                        var group = WebSecurity.GetGroup(ddlGroup.SelectedValue);
                        if (group == null)
                        {
                            ctlContainer.Controls.Add(new P("No privileges for the specified context."));
                            return;
                        }

                        // A group is checked as a synthetic user named after it whose only
                        // membership is that group, so grants made to the group count.
                        applicableTasks = checker.GetEffectivePrivileges(new BasicUserInfo(group.Name, group.DisplayName, groupNames: [group.Name]), AH.ParseInt(ddlApplication.SelectedValue), AH.ParseInt(ddlEnvironment.SelectedValue));
                    }
                    else if (ddlUserGroup.SelectedValue == UserDirectory.AnonymousUser.Name)
                    {
                        // Anonymous is built with no group memberships, so only grants made to the
                        // anonymous principal itself can apply.
                        applicableTasks = checker.GetEffectivePrivileges(new BasicUserInfo(ddlUserGroup.SelectedValue, ddlUserGroup.SelectedValue), AH.ParseInt(ddlApplication.SelectedValue), AH.ParseInt(ddlEnvironment.SelectedValue));
                    }
                    else
                    {
                        // Everyone and Authenticated become a pseudo-user that belongs to the
                        // selected built-in group.
                        applicableTasks = checker.GetEffectivePrivileges(new BasicUserInfo(ddlUserGroup.SelectedValue, ddlUserGroup.SelectedValue, groupNames: [ddlUserGroup.SelectedValue]), AH.ParseInt(ddlApplication.SelectedValue), AH.ParseInt(ddlEnvironment.SelectedValue));
                    }

                    if (applicableTasks.Count() <= 0)
                    {
                        ctlContainer.Controls.Add(new P("No privileges for the specified context."));
                    }
                    else
                    {
                        var ulTasks = new Ul(
                            from t in applicableTasks.Select(t => (Task: t, name: t.ToString()))
                            where !char.IsDigit(t.name[0])
                            orderby t.name
                            select new Li(t.name)
                        );
                        ulTasks.Classes.Add("block-list");
                        ctlContainer.Controls.Add(ulTasks);
                    }
                }),
                new CloseModalButtonLink { InnerText = "Close" }
            )
        );
    }

    protected override void AddSideBySideResources()
    {
        // Loads the page-specific stylesheet that sits next to this page.
        this.IncludeClientResource(new StylesheetResource("~/pages/administration/security/effectiveprivilegespage.cs.css"));
    }
}
