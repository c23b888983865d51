/*
 * Shows a modal form that adds application-scoped privileges, or restrictions when the Deny
 * argument is true, for principals in one application. The type dropdown either opens a searchable
 * multi-select of users or groups, or names a built-in principal directly through its option
 * value. On save, the chosen task names are matched to role ids, and one privilege is written for
 * each resolved principal and role, optionally limited to one environment. The security cache is
 * then cleared and the modal closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Extensibility.UserDirectories;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.Data;
using Privobex.Web.Controls.Layout;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Settings;

[CanonicalUrl("/privileges/add")]
[PageTitle("Add Permission")]
[ModalPage]
[SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
internal sealed class ApplicationAddPrivilegePage : BuildMasterSimplePage, IApplicationHandler
{
    /// <summary>
    /// Null and false both produce grants; only true switches the page to restrictions.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool? Deny { get; set; }

    public ApplicationId ApplicationId { get; set; }

    /// <summary>
    /// Passing deny as true opens the page in restriction mode, which changes its title, button
    /// text and stored privilege type.
    /// </summary>
    public static string BuildUrl(int applicationId, bool? deny = null)
    {
        return BuildUrlBase<ApplicationAddPrivilegePage>(
            applicationId,
            Arg(nameof(Deny), deny)
        );
    }

    protected override void CreateChildControls()
    {
        // Without a true Deny the title keeps its earlier value; the application name is appended
        // in both cases.
        if (this.Deny == true)
            this.Title = "Add Restriction";
        this.Title += " for " + this.ApplicationId.Name;

        // "U" and "G" select the specific pickers; the other options use the principal's own name
        // as value, so the save handler's default case turns that value into the single principal.
        var ddlUserGroup = new Select(
            new Option("Specific Users...", "U"),
            new Option("Specific Groups...", "G"),
            new Option("All Users (Everyone)", UserDirectory.EveryoneGroup.Name),
            new Option("Logged-in Users (Authenticated)", UserDirectory.AuthenticatedGroup.Name),
            new Option("Anonymous", UserDirectory.AnonymousUser.Name)
        );

        var ddlUser = new Select2()
        {
            GetOptionsAsync = (searchTerm, context) =>
            {
                // Text from the first "@" onward is dropped before searching, so "ann@domain"
                // searches for "ann"; a null term is passed through unchanged.
                if (searchTerm?.Contains("@") == true)
                    searchTerm = searchTerm[..searchTerm.IndexOf("@")];
                var matches = WebSecurity.FindUsers(searchTerm).ToList();
                return matches.Select(u => new Option(u.Name, u.Name)).ToAsyncEnumerable();
            },
            AllowMultiple = true
        };

        var ddlGroup = new Select2()
        {
            GetOptionsAsync = (searchTerm, context) =>
            {
                if (searchTerm?.Contains("@") == true)
                    searchTerm = searchTerm[..searchTerm.IndexOf("@")];
                var matches = WebSecurity.FindGroups(searchTerm).ToList();
                return matches.Select(g => new Option(g.Name, g.Name)).ToAsyncEnumerable();
            },
            AllowMultiple = true
        };

        var environments = DB.Environments_GetEnvironments();
        // The "(any)" option has an empty value, which the validator treats as no environment
        // chosen.
        var ddlEnvironment = new Select2(new Option("(any)", ""));
        ddlEnvironment.Items.AddRange(environments.Select(f => new Option(f.Environment_Name, f.Environment_Id.ToString())).ToArray());

        // Security_GetRoles runs once here, but the Where filter is deferred and reapplied each
        // time roles is enumerated by the list, join and validator.
        var roles = DB.Security_GetRoles().Where(r => r.Application_Scopeable_Indicator == YNIndicator.Yes);
        var ctlRoles = new TagTextBox2(
            roles.Select(r => r.Role_Name).OrderBy(r => r)
        );

        var btnSave = new PostBackButtonLink(
            this.Deny == true ? "Save Restriction" : "Save Privilege",
            () =>
            {
                // Stops the save when the environment-scoping validator below has failed.
                if (!this.IsValid)
                    return;

                // The inner join drops any tag that names no offered role; roleIds stays lazy and
                // is re-evaluated for every principal.
                var roleIds = ctlRoles.SelectedTags.Join(
                    roles,
                    t => t,
                    r => r.Role_Name,
                    (t, r) => r.Role_Id
                );
                int? environmentId = AH.ParseInt(ddlEnvironment.SelectedValue);

                var principals = AH.Switch<string, string[]>(ddlUserGroup.SelectedValue)
                    .Case("U", ddlUser.SelectedValues.ToArray())
                    .Case("G", ddlGroup.SelectedValues.ToArray())
                    .Default(new[] { ddlUserGroup.SelectedValue })
                    .End();

                foreach (var principalName in principals)
                {
                    IUserDirectoryPrincipal principalObject = null;

                    // The branch follows the dropdown value, not the principal name; built-in
                    // names are compared case-insensitively.
                    if (ddlUserGroup.SelectedValue == "U")
                        principalObject = WebSecurity.GetUser(principalName);
                    else if (ddlUserGroup.SelectedValue == "G")
                        principalObject = WebSecurity.GetGroup(principalName);
                    else if (string.Equals(principalName, UserDirectory.AnonymousUser.Name, StringComparison.OrdinalIgnoreCase))
                        principalObject = UserDirectory.AnonymousUser;
                    else if (string.Equals(principalName, UserDirectory.EveryoneGroup.Name, StringComparison.OrdinalIgnoreCase))
                        principalObject = UserDirectory.EveryoneGroup;
                    else if (string.Equals(principalName, UserDirectory.AuthenticatedGroup.Name, StringComparison.OrdinalIgnoreCase))
                        principalObject = UserDirectory.AuthenticatedGroup;

                    // When no principal was resolved for a name, nothing is written for it and the
                    // loop moves on.
                    if (principalObject == null)
                        continue;

                    foreach (int roleId in roleIds)
                    {
                        // The principal's name always goes in GroupName with UserName null;
                        // GroupSource is "U" for user objects and "G" otherwise, and
                        // PrivilegeTypeCode is "D" for restrictions, "G" for grants.
                        DB.Security_AddPrivilege(
                            UserName: null,
                            GroupName: principalObject.Name,
                            GroupSource: principalObject is IUserDirectoryUser ? "U" : "G",
                            RoleId: roleId,
                            ProjectId: null,
                            ApplicationId: this.ApplicationId,
                            EnvironmentId: environmentId,
                            PrivilegeTypeCode: this.Deny == true ? "D" : "G"
                        );
                    }
                }

                // Cleared after all rows are written so cached security data reflects the new
                // privileges.
                WebSecurity.ClearCache();
                CloseModalWindow();
                return;
            }
        );

        // The user and group fields are shown only while the type dropdown holds "U" or "G"
        // respectively.
        this.MainContent.Add(
            new SlimFormField("Type:", ddlUserGroup),
            new Hideable(new SlimFormField("User:", ddlUser)) { Hideable.ShowIf(ddlUserGroup, "U") },
            new Hideable(new SlimFormField("Group:", ddlGroup)) { Hideable.ShowIf(ddlUserGroup, "G") },
            new SlimFormField("Environment:", ddlEnvironment),
            new SlimFormField("Tasks:",
                ctlRoles,
                new SimpleServerValidator(() =>
                {
                    // Collects chosen tasks whose roles are not environment-scopeable.
                    var projectRoles = from t in ctlRoles.SelectedTags
                                       join r in roles on t equals r.Role_Name
                                       where r.Environment_Scopeable_Indicator == YNIndicator.No
                                       select r.Role_Name;

                    // With a specific environment chosen and such a role selected, validation
                    // fails and names each offending role; with "(any)" every offered role passes.
                    if (!string.IsNullOrEmpty(ddlEnvironment.SelectedValue) && projectRoles.Any())
                        return new ValidationResults(false, string.Join(", ", projectRoles) + " cannot be scoped to an environment.");
                    else
                        return true;
                })
            ),
            new ActionButtonContainer(
                btnSave,
                new CloseModalButtonLink()
            )
        );
    }
}
