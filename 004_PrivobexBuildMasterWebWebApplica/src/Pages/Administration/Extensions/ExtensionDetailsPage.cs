/*
 * Renders the details page for one extension named in the query string, matched
 * case-insensitively, and redirects to the extensions overview when none matches. Components are
 * grouped by the name of their base type, and each group becomes a titled table of names and
 * descriptions in key order. A tab strip links to the configuration variables page, and buttons
 * open the delete and change-version dialogs.
 */
using System;
using System.Data;
using System.Linq;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Variables;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions
{
[CanonicalUrl("/administration/extensions/extension")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
internal sealed class ExtensionDetailsPage : BuildMasterSimplePage
{
    [Privobex.Web.HttpArgs.QueryStringArgument]
    public string? ExtensionName { get; set; }

    public static string BuildUrl(string extensionName) => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<ExtensionDetailsPage>(
        Arg(nameof(ExtensionName), extensionName)
    );

    protected override void CreateChildControls()
    {
        // Set early from the raw query value, then replaced once the extension, and with it the
        // version, is known.
        this.Title = this.ExtensionName + " Extension";

        var extension = ExtensionsManager
            .GetExtensions()
            .FirstOrDefault(
                e => string.Equals(e.Name, this.ExtensionName, StringComparison.OrdinalIgnoreCase)
            );
        if (extension == null)
        {
            // Returning keeps the rest of the method from running with a null extension.
            this.Context.Response.Redirect(ExtensionsOverviewPage.BuildUrl());
            return;
        }

        this.Title = this.ExtensionName + $" Extension ({extension.Version})";

        // Keys compare case-insensitively, so base type names that differ only in case share one
        // table, titled with the key from the first component in that group.
        var groups = extension.AllComponents
            .GroupBy(c => c.ComponentBaseType.Name, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key);

        var nextTab = new ActionButtonContainer(
            new MultiButtonLink(
                new A(
                    DeleteExtensionPage.BuildUrl(this.ExtensionName),
                    "Delete Extension"
                ).ToModalLink(
                    ExtensionsOverviewPage.BuildUrl()
                ),
                new A(
                    InstallExtensionVersionPage.BuildUrl(extension.Name, extension.Version.ToString()),
                    "Change Version"
                ).ToModalLink(
                    ExtensionsOverviewPage.BuildUrl()
                )
            )
        )
        {
            // Delete and Change Version are hidden for Privobex.SDK, compared case-insensitively. The
            // null-forgiving operator is sound here, because a null name would have matched no
            // extension and the page would already have redirected.
            Visible = !this.ExtensionName!.Equals("Privobex.SDK", StringComparison.OrdinalIgnoreCase)
        };

        var contentContainer = new ContentContainer(new TabsAndButtonContainer(
            new SolidTabs(
                new Tab(new A(BuildUrl(extension.Name), "Components"), true),
                new Tab(new A(ExtensionConfigurationVariablesPage.BuildUrl(extension.Name), "Configuration"), false)
                {
                    // The Configuration tab is hidden when the extension declares no configuration
                    // variables.
                    Visible = ExtensionConfigurationVariable.GetExtensionVariables(extension.Name).Any()
                }
            ),
            nextTab
        ));
        foreach (var componentGroup in groups)
        {
            // Rows are sorted by the display name computed by AH.CoalesceString from the component
            // name and its type name; a null description shows as empty text.
            var table = new StyledTable(
                from c in componentGroup
                select new { c, name = AH.CoalesceString(c.Name, c.ComponentType.Name) }
                into a orderby a.name
                select new StyledTableRow(
                    a.name,
                    a.c.Description ?? string.Empty
                )
            );
            // Each group's table is appended after the tab container, so the groups appear below
            // the tabs in key order.
            contentContainer.Controls.Add(
                new TitledContainer(
                    componentGroup.Key,
                    table
                )
            );
        }
        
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
            contentContainer
        );
    }
}
}
