/*
 * A modal administration page builds a form for granting a set of roles (or restricting them, when
 * Deny is true) to users, groups or a built-in principal, optionally scoped to an application or
 * application group and to an environment. CreateChildControls loads environments, roles,
 * application groups and applications to fill the pickers. The submit handler resolves each chosen
 * principal, writes one privilege per principal and role, clears the security cache and closes the
 * modal. A server validator on the Tasks field rejects roles that cannot be scoped to a chosen
 * application, group or environment, and the submit handler stops early when validation fails.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Data;
using Privobex.Web;
using Privobex.Extensibility.UserDirectories;
using Privobex.Web.Controls;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;
using Privobex.Web.ClientResources;
using Privobex.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security; 

[Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.Admin_ManageSecurity)]
[Privobex.Web.PageFree.PageTitle("Add Permission")]
[Privobex.Web.PageFree.ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
[Privobex.Web.PageFree.CanonicalUrl("/administration/security/privileges/add")]
internal sealed class AddPrivilegePage : BuildMasterSimplePage
{
    /// <summary>
    /// Only an explicit true makes this a restriction: it changes the title and button text and
    /// stores privilege type "D". Null or false give a grant, type "G".
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool? Deny { get; set; }

    public static string BuildUrl(bool? deny = null) => HttpArgumentProvider.BuildUrl<AddPrivilegePage>(Arg("Deny", deny));

    protected override void IncludePageClientResources()
    {
        base.IncludePageClientResources();
        IncludeClientResource(PrivobexLibWebCR.select2);
    }
    protected override void CreateChildControls()
    {
        if (this.Deny == true)
            this.Title = "Add Restriction";

        // "U" and "G" reveal the user or group pickers. The other three values are the built-in
        // principal names themselves, which the submit handler uses directly as the name to
        // resolve.
        var ddlUserGroup = new Select(
            new Option("Specific Users...", "U"),
            new Option("Specific Groups...", "G"),
            new Option("All Users (Everyone)", UserDirectory.EveryoneGroup.Name),
            new Option("Logged-in Users (Authenticated)", UserDirectory.AuthenticatedGroup.Name),
            new Option("Anonymous", UserDirectory.AnonymousUser.Name)
        );

        var ddlUser = new Select2
        {
            GetOptionsAsync = (searchTerm, context) =>
            {
                // The search term is cut at its first "@", so "ab@cd" searches for "ab".
                if (searchTerm?.Contains("@") == true)
                    searchTerm = searchTerm[..searchTerm.IndexOf("@")];

                // The results are materialized with ToList before being wrapped as an async
                // sequence.
                return WebSecurity.FindUsers(searchTerm).ToList().Select(u => new Option(u.Name, u.Name)).ToAsyncEnumerable();
            },
            AllowMultiple = true
        };
        var ddlGroup = new Select2
        {
            GetOptionsAsync = (searchTerm, context) =>
            {
                if (searchTerm?.Contains("@") == true)
                    searchTerm = searchTerm[..searchTerm.IndexOf("@")];

                return WebSecurity.FindGroups(searchTerm).ToList().Select(g => new Option(g.Name, g.Name)).ToAsyncEnumerable();
            },
            AllowMultiple = true
        };

        var environments = DB.Environments_GetEnvironments();
        // "(any)" has an empty value, which the validator treats as no environment scope.
        var ddlEnvironment = new Select2(
            new Option("(any)","")
        );
        ddlEnvironment.Items.AddRange(
            environments.Select(f => new Option(f.Environment_Name, f.Environment_Id.ToString())).ToArray()
        );

        var roles = DB.Security_GetRoles(null);
        var ctlRoles = new TagTextBox2(roles.Select(r => r.Role_Name).OrderBy(r => r));

        var appGroups = DB.ApplicationGroups_GetApplicationGroups().ToDictionary(g => g.ApplicationGroup_Id, g => g.ApplicationGroup_Name);
        // Key 0 stands for applications with no group. It must exist, or the lookup below fails
        // for an application whose group ID is null, since GetValueOrDefault maps null to 0. When
        // there are no groups at all, its label is null, so those applications get no option
        // group.
        appGroups.Add(0, appGroups.Count == 0 ? null : "«no group»");

        var apps = ApplicationCache.GetApplications(false);
        var allGroups = DB.ApplicationGroups_GetApplicationGroups();

        // kinda wonky, but put all of the groups as options with a null app ID and use the group's ID in the value
        var ddlApplicationOrGroup = new Select2(
            new Option("«all applications and groups»","")
        );
        // Each group becomes an option whose value is "g" plus its ID, so group 7 gives "g7". Key
        // 0 is left out because it is not a real group.
        ddlApplicationOrGroup.Items.AddRange(
            appGroups
            .Where(g => g.Key != 0)
            .Select(g => new Option("«" + g.Value + "»", "g" + g.Key) { OptGroup = g.Value })
        );
        ddlApplicationOrGroup.Items.AddRange(
            apps.Select(a => new Option(a.Application_Name, a.Application_Id.ToString()) { OptGroup = appGroups[a.ApplicationGroup_Id.GetValueOrDefault()] })
        );

        var btnSubmit = new PostBackButtonLink(this.Deny == true ? "Save Restriction" : "Save Privilege", () =>
        {
            if (!this.IsValid)
                return;

            var roleIDs = from t in ctlRoles.SelectedTags
                          join r in roles on t equals r.Role_Name
                          select r.Role_Id;
            var appId = AH.ParseInt(ddlApplicationOrGroup.SelectedValue);
            // A value of "g7" gives appGroupId 7, while a plain application ID such as "12" leaves
            // appGroupId null.
            int? appGroupId = ddlApplicationOrGroup.SelectedValue.StartsWith("g") ? AH.ParseInt(ddlApplicationOrGroup.SelectedValue[1..]) : null;
            var envId = AH.ParseInt(ddlEnvironment.SelectedValue);
            // For "U" or "G" this is every name picked in the matching multi-select. Otherwise it
            // is a one-element array holding the built-in principal's name.
            var usernames = AH.Switch<string, IEnumerable<string>>
            (
                ddlUserGroup.SelectedValue
            )
                .Case("U", ddlUser.SelectedValues)
                .Case("G", ddlGroup.SelectedValues)
                .Default(new[] { ddlUserGroup.SelectedValue })
                .End();
            foreach(var u in usernames)
            {
                // If no branch matches, or a lookup yields nothing, p stays null and that name is
                // skipped with nothing written.
                IUserDirectoryPrincipal? p = null;
                if (ddlUserGroup.SelectedValue == "U")
                    p = WebSecurity.GetUser(u);
                else if (ddlUserGroup.SelectedValue == "G")
                    p = WebSecurity.GetGroup(u);
                else if (string.Equals(u, UserDirectory.AnonymousUser.Name, StringComparison.OrdinalIgnoreCase))
                    p = UserDirectory.AnonymousUser;
                else if (string.Equals(u, UserDirectory.EveryoneGroup.Name, StringComparison.OrdinalIgnoreCase))
                    p = UserDirectory.EveryoneGroup;
                else if (string.Equals(u, UserDirectory.AuthenticatedGroup.Name, StringComparison.OrdinalIgnoreCase))
                    p = UserDirectory.AuthenticatedGroup;

                // One privilege is written for each role: principal type "U" for a user and "G"
                // otherwise. The roleIDs query is deferred, so it is re-run for every principal.
                // Selected tags that match no role name drop out of the join.
                if (p != null)
                    foreach (var r in roleIDs)
                        DB.Security_AddPrivilege(null, p.Name, p is IUserDirectoryUser ? "U" : "G", r, appGroupId, appId, envId, this.Deny == true ? "D" : "G");
            }

            // The cache is cleared after all rows are written, so the new privileges are seen on
            // later checks.
            WebSecurity.ClearCache();

            this.CloseModalWindow(true);
        });

        // Each Hideable shows the user or group picker only while Type holds its matching value.
        this.MainContent.Add(
            new SlimFormField("Type:", ddlUserGroup),
            new Hideable(new SlimFormField("User:", ddlUser)) { Hideable.ShowIf(ddlUserGroup, "U") },
            new Hideable(new SlimFormField("Group:", ddlGroup)) { Hideable.ShowIf(ddlUserGroup, "G") },
            new SlimFormField("Application or group:", ddlApplicationOrGroup),
            new SlimFormField("Environment:", ddlEnvironment),
            new SlimFormField("Tasks:", ctlRoles, new SimpleServerValidator(() =>
            {
                // These are the selected roles flagged as not application-scopeable. An error is
                // returned only when an application or group is also chosen.
                var appRoles = from a in ctlRoles.SelectedTags
                               join r in roles on a equals r.Role_Name
                               where r.Application_Scopeable_Indicator == YNIndicator.No
                               select r.Role_Name;

                if (!string.IsNullOrEmpty(ddlApplicationOrGroup.SelectedValue) && appRoles.Any())
                    return new ValidationResults(false, string.Join(", ", appRoles) + " cannot be scoped to an application or group.");


                var envRoles = from a in ctlRoles.SelectedTags
                               join r in roles on a equals r.Role_Name
                               where r.Environment_Scopeable_Indicator == YNIndicator.No
                               select r.Role_Name;

                // This check runs only after the application check passes, so at most one message
                // is shown at a time.
                if (!string.IsNullOrEmpty(ddlEnvironment.SelectedValue) && envRoles.Any())
                    return new ValidationResults(false, string.Join(", ", envRoles) + " cannot be scoped to an environment.");

                // The form passes when neither scope conflict is found.
                return true;
            })),
            new ActionButtonContainer(
                btnSubmit,
                new CloseModalButtonLink()
            )
        );
    }
}
