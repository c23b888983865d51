/*
 * Shows the detail page for one environment. It lists the servers associated with the environment,
 * with an icon and a link for each, and shows a variable summary scoped to the environment. It
 * also lists all descendant environments. A single Environments_GetEnvironment call supplies both
 * the environment row and its servers. Edit and purge open the modal pages, and purging refreshes
 * this page when the modal closes. Management controls are hidden unless the user may manage
 * infrastructure and infrastructure sync is off.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Agents.Local;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Environments;

[CanonicalUrl("/administration/environments/environment")]
internal sealed class EnvironmentPage : BuildMasterSimplePage, IPrivilegesValidator
{
    [QueryStringArgument]
    public int EnvironmentId { get; set; }

    public static string BuildUrl(int environmentId) => HttpArgumentProvider.BuildUrl<EnvironmentPage>(Arg("EnvironmentId", environmentId));

    protected override void CreateChildControls()
    {
        // Computed once and reused for the server "edit" link and the edit/purge buttons.
        var canManageInfrastructure = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure);
        // The same result set feeds the title, the server table and the empty-servers message.
        var environmentSet = DB.Environments_GetEnvironment(this.EnvironmentId);
        var environmentRow = environmentSet.Environments_Extended.FirstOrDefault();
        if (environmentRow == null)
        {
            // An unknown id stops rendering here, before any controls are built.
            throw new ArgumentException("Invalid environment ID.");
        }

        this.Title = environmentRow.Environment_Name + " Environment";

        var srvTable = new StyledTable();

        // One row per associated server, each holding an icon, a non-breaking space and a link to
        // the server's details.
        foreach (var server in environmentSet.Servers)
        {
            srvTable.Rows.Add(new StyledTableRow(
                new StyledTableCell([
                    new Img(GetServerIconUrl(server))
                    {
                        Style = "width: 16px; height: 16px;"
                    },
                    new LiteralHtml("&nbsp;", false),
                    new A(ServerDetailsPage.BuildUrl(server.Server_Id), server.Server_Name)
                ])));
        }

        this.MainContent.Add(
            new BreadcrumbBanner
            {
                { "Admin", AdministrationOverviewPage.BuildUrl() },
                { "Environments", ListEnvironmentsPage.BuildUrl() },
                environmentRow.Environment_Name
            },
            new ContentContainer(
                new InfrastructureSyncWarningBox(),
                new TwoColumnContainer(
                    new TitledContainer(
                        new TitledContainerHeading("Associated Servers", new ModalHyperLink(EnvironmentServersPage.BuildUrl(this.EnvironmentId), "edit") { Visible = canManageInfrastructure && !BuildMasterConfig.InfrastructureSync.Enabled }),
                        srvTable,
                        new P("There are no servers associated with this environment.") { Visible = environmentSet.Servers.Count == 0 }
                    ),
                    new Div(
                        new VariableSummary(new SimpleBuildMasterContext(environmentId: environmentRow.Environment_Id))
                    )
                ),
                new ActionButtonContainer
                (
                    new OpenModalButtonLink { Href = CreateOrEditEnvironmentPage.BuildUrl(this.EnvironmentId), InnerText = "Edit Environment" },
                    new OpenModalButtonLink { Href = DeleteEnvironmentPage.BuildUrl(this.EnvironmentId), RefreshOnClose = true, InnerText = "Purge Environment", ModalHeight = 300, Class = "button solid red" }
                )
                {
                    // Edit and purge are hidden under the same rule as the server link; the modal
                    // pages themselves also require Infrastructure_ManageInfrastructure.
                    Visible = canManageInfrastructure && !BuildMasterConfig.InfrastructureSync.Enabled
                },
                new TitledContainer(new TitledContainerHeading("Descendant Environments"), new DescendantEnvironmentsTable(environmentRow))
            )
        );
    }

    /// <summary>
    /// Returns the primary-server icon when Persistence.IsExactType reports the agent configuration
    /// as LocalAgent, and the generic server icon otherwise.
    /// </summary>
    private static string GetServerIconUrl(Privobex.BuildMaster.Data.Tables.Servers server)
    {
        if (Persistence.IsExactType<LocalAgent>(server.Agent_Configuration))
        {
            return "/Resources/Images/Icons/primaryservericon.svg";
        }

        return "/Resources/Images/Icons/servericon.svg";
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}
