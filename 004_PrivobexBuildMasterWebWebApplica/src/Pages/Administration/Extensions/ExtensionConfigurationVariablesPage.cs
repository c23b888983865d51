/*
 * Renders an admin page listing the configuration variables one extension declares, with the
 * extension found by case-insensitive name from the query string. Each declared variable gets a
 * placeholder row showing its declared default when it has no non-empty global value. It then gets
 * one row per stored variable whose value is non-empty, with scope links and a delete button. The
 * delete button calls DeleteVariable through AJAX and then refreshes the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Variables;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Variables;
using Privobex.Data;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web;
#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions
{
[CanonicalUrl("/administration/extensions/extension/variables")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
internal sealed class ExtensionConfigurationVariablesPage : BuildMasterSimplePage
{
    [Privobex.Web.HttpArgs.QueryStringArgument]
    public string? ExtensionName { get; set; }

    public static string BuildUrl(string extensionName) => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<ExtensionConfigurationVariablesPage>(
        Arg(nameof(ExtensionName), extensionName)
    );

    /// <summary>
    /// Called from each row's delete button with that stored row's Variable_Id; the row is deleted
    /// by id alone.
    /// </summary>
    [AjaxMethod]
    private static void DeleteVariable(int id) => Privobex.BuildMaster.Data.DB.Variables_DeleteVariable(id);

    protected override void CreateChildControls()
    {
        // The title is set before the lookup from the raw query value, so a null name gives a
        // title that starts with a space.
        this.Title = this.ExtensionName + " Extension Configuration Variables";

        var extension = ExtensionsManager
            .GetExtensions()
            .FirstOrDefault(
                e => string.Equals(e.Name, this.ExtensionName, StringComparison.OrdinalIgnoreCase)
            );
        // The details page redirects in this case, but here an unknown or missing name ends the
        // request with an exception.
        if (extension == null)
        {
            throw new InvalidOperationException("Invalid extension name.");
        }

        // Each declared variable is paired with its stored rows; BuildMasterVariable supplies
        // scope, value and sensitivity, and the raw row keeps the ids.
        var extensionVariables = ExtensionConfigurationVariable.GetExtensionVariables(this.ExtensionName)
            .Select(
                ecv => new 
                { 
                    Name = ecv.Name, 
                    DefaultValue = ecv.DefaultValue,
                    ConfigVariables = ecv.GetConfigurationVariables()
                        .Select(cv => new { Variable = new BuildMasterVariable(cv), Data = cv })
                        .ToList()

                }
            )
            .ToList();

        var table = new AhTable(new AhTableHeaderRow("Name", "Value", "Scope", string.Empty)) { ID = "tblVariables" };
        foreach (var variable in extensionVariables)
        {
            // Only the first global row counts. When it is absent or its value is empty, a
            // placeholder row shows the declared default (or "not set") and links to the edit page
            // without an id.
            var globalVariable = variable.ConfigVariables.FirstOrDefault(v => v.Variable.Scope == BuildMasterVariableScope.Global);
            if (string.IsNullOrEmpty(globalVariable?.Variable.UnprocessedValue))
            {
                table.AddRow(new AhTableRow(
                    new A(EditExtensionConfigurationVariablePage.BuildUrl(variable.Name), "$" + variable.Name).ToModalLink(table),
                    new I(variable.DefaultValue ?? "not set"),
                    new InlineButtonContainer("Global"),
                    string.Empty
                ));
            }
            // Rows with an empty value are skipped, and a global row with a value is listed here
            // in place of the placeholder, so every declared variable yields at least one row.
            foreach (var v in variable.ConfigVariables.OrderBy(v => v.Variable.Name.ToString()).ThenBy(v => v.Variable.Scope))
            {
                if (!string.IsNullOrEmpty(v.Variable.UnprocessedValue))
                {
                    table.AddRow(new AhTableRow(
                        new A(EditExtensionConfigurationVariablePage.BuildUrl(variable.Name, v.Data.Variable_Id), "$" + variable.Name).ToModalLink(table),
                        v.Variable.Sensitive ? new I("(hidden)") : (object)v.Variable.UnprocessedValue,
                        new InlineButtonContainer(ExpandScopes(v.Data)) { Small = true },
                        new ActionButtonContainer(new SmallDeleteActionButton(
                            ActionHandlerDirective.Create<int>(DeleteVariable, v.Data.Variable_Id),
                            "Deleting a variable may affect deployments and scripts. Are you sure you want to delete this variable?")
                        {
                            UpdateOnClose = table
                        })
                    ));
                }
            }
        }

        string explain = "offers";

        this.MainContent.Add(
            new Banner(
                new BannerSection(
                    new Breadcrumb
                    {
                        { "Administration", AdministrationOverviewPage.BuildUrl() },
                        { "Extensions", ExtensionsOverviewPage.BuildUrl() }
                    },
                    new H1(this.Title)
                )
            ),
            new ContentContainer(
                new SolidTabs(
                    new Tab(new A(ExtensionDetailsPage.BuildUrl(extension.Name), "Components"), false),
                    new Tab(new A(BuildUrl(extension.Name), "Configuration"), true)
                ),
                InfoBox.Info(
                    new P(
                        $"The {this.ExtensionName} extension {explain} configuration through variables. Editing the values on this page will simply ",
                        "create or update ",
                        new A(SystemVariablesOverviewPage.BuildUrl(), "configuration variables"),
                        "."
                    )
                ),
                table
            )
        );
    }

    /// <summary>
    /// Yields one link per scope id set on the row, loading each from the database only as the
    /// sequence is enumerated. For example, with Server_Id and Environment_Id set it yields a
    /// server link, then an environment link, and no Global label; with no id set it yields only
    /// Global. First() throws when a server or environment lookup returns no rows.
    /// </summary>
    private static IEnumerable<object> ExpandScopes(Privobex.BuildMaster.Data.Tables.Variables v)
    {
        bool global = true;

        if (v.Server_Id.HasValue)
        {
            global = false;
            var server = DB.Servers_GetServer(v.Server_Id).Servers.First();
            yield return new ServerButtonLink(server);
        }
        if (v.Environment_Id.HasValue)
        {
            global = false;
            var env = DB.Environments_GetEnvironment(v.Environment_Id).Environments_Extended.First();
            yield return new EnvironmentButtonLink(env);
        }
        if (v.ServerRole_Id.HasValue)
        {
            global = false;
            var role = DB.ServerRoles_GetServerRole(v.ServerRole_Id);
            yield return new ServerRoleButtonLink(role);
        }
        if (v.ApplicationGroup_Id.HasValue)
        {
            global = false;
            var group = DB.ApplicationGroups_GetApplicationGroup(v.ApplicationGroup_Id);
            yield return new A(Pages.Administration.Applications.EditGroupPage.BuildUrl(group.ApplicationGroup_Id), "Group: " + group.ApplicationGroup_Name).ToModalLink();
        }
        if (global)
            yield return new Span("Global");
    }
}
}
