/*
 * Builds the page that lists an application's database connections. It loads the application's
 * connections once, then shows either an information box (when there are none) or a table with one
 * row per connection. Each row's edit and delete links depend on two permission checks made for
 * that row. Every modal opened from the page refreshes the table when it closes.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.ChangeScripts;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Databases;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Databases;

[CanonicalUrl("/databases")]
[SecuredTaskRequired(BuildMasterSecuredTask.DatabaseChangeScripts_ManageChangeScripts)]
[PageTitle("Database Connections")]
internal sealed class DatabasesOverviewPage : BuildMasterSimplePage, IApplicationHandler
{
    /// <summary>
    /// Optional query-string flag that defaults to false when absent; BuildUrl passes it as the
    /// "Global" argument.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool Global { get; set; }

    /// <summary>
    /// Has no query-string attribute here, so BuildUrlBase receives it as a separate parameter
    /// rather than through an Arg pair.
    /// </summary>
    public ApplicationId ApplicationId { get; set; }

    public static string BuildUrl(ApplicationId applicationId = default, bool global = false)
    {
        // BuildUrlBase gets the application id directly and the flag as a named argument, so the
        // same page serves any application.
        return BuildUrlBase<DatabasesOverviewPage>(applicationId, Arg("Global", global));
    }

    protected override void CreateChildControls()
    {
        // The list is fetched once and reused for the visibility checks, the row loop and the
        // empty-count check.
        var dbProviders = DB.DatabaseConnections_GetConnections(applicationId: ApplicationId);

        var warningBox = new InfoBox(
            InfoBoxType.Information,
            "No Database connections exist. Database connections are essentially named database connection strings for a specific type of database. See our ", 
            new A("https://docs.vendor.example/docs/buildmaster/deployments/targets/databases?utm_source=buildmaster&utm_medium=product&utm_campaign=buildmaster6", "documentation")
            {
                Target = "_blank"
            },
            " for more information.")
        {
            // The information box and the table have opposite visibility: exactly one of them is
            // shown, depending on whether any connection exists.
            Visible = !dbProviders.Any()
        };

        // The header defines five columns; the empty last header holds the per-row action buttons,
        // and the empty-list row spans all five.
        var dbTable = new StyledTable(
            new StyledTableHeaderRow("Connection Name", "Description", "Environment", "Environment Restriction", "")
        )
        {
            Visible = dbProviders.Any()
        };

        // Builds one table row per connection, in the order the data call returned them.
        foreach (var connection in dbProviders)
        {
            // Editing requires both the change-script permission for the application and the
            // infrastructure permission for this connection's environment, so a user may edit some
            // rows and not others.
            bool canEdit = Privobex.BuildMaster.Web.Security.WebUserContext.CanPerformTask(BuildMasterSecuredTask.DatabaseChangeScripts_ManageChangeScripts, applicationId: ApplicationId)
                && Privobex.BuildMaster.Web.Security.WebUserContext.CanPerformTask(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure, applicationId: ApplicationId, environmentId: connection.Environment_Id);

            // The first cell holds both a modal link and a plain span; only one is visible, chosen
            // by canEdit, so every row shows the name. The description is cast to object so that
            // ?? can fall back to an italic "(none)" element. The restriction badge is yellow when
            // restricted and green otherwise, and its tooltip names the environment.
            dbTable.Rows.Add(
                new StyledTableRow(
                    new StyledTableCell(
                        new ModalHyperLink(EditDatabaseProviderPage.BuildUrl(ApplicationId, connection.DatabaseConnection_Id), connection.DatabaseConnection_Name)
                        {
                            Visible = canEdit,
                            UpdateOnClose = dbTable
                        },
                        new Span(connection.DatabaseConnection_Name)
                        {
                            Visible = !canEdit
                        }
                    ),
                    (object?)connection.DatabaseConnection_Description ?? new I("(none)"),
                    connection.Environment_Name,
                    new InfoBlock(connection.RestrictEnvironment_Indicator ? "Restricted" : "Unrestricted")
                    {
                        Solid = false,
                        BlockType = connection.RestrictEnvironment_Indicator ? InfoBlockType.Yellow : InfoBlockType.Good,
                        Attributes =
                        {
                            { "title", connection.RestrictEnvironment_Indicator ? $"When a change script is executed in OtterScript, the {connection.Environment_Name} environment must be in context." : "Change scripts uses this connection can be executed in any environment within OtterScript." }
                        }
                    },
                    new ActionButtonContainer(
                        new ModalHyperLink(Applications.Databases.DeleteDatabaseProviderPage.BuildUrl(connection.DatabaseConnection_Id), "delete")
                        {
                            Visible = canEdit,
                            UpdateOnClose = dbTable
                        }
                    )
                )
            );
        }

        // Adds a single row spanning all five columns when the connection list is empty.
        if (dbProviders.Count == 0)
        {
            dbTable.Rows.Add(
                new StyledTableRow(
                    new StyledTableCell("No databases are registered.")
                    {
                        ColumnSpan = 5
                    }
                )
            );
        }

        // The link carries no connection id, so the edit page opens in create mode in an 800 by
        // 600 modal. The table refreshes when the modal closes.
        var addButton = new OpenModalButtonLink()
        {
            InnerText = "Add Database Connection",
            Href = EditDatabaseProviderPage.BuildUrl(ApplicationId),
            ModalWidth = 800,
            ModalHeight = 600,
            UpdateOnClose = dbTable
        };

        // The add button depends only on the change-script permission, unlike the per-row links,
        // which also need the infrastructure permission. The tabs link back to this page with the
        // Global flag set to false, and on to the SQL scripts page.
        MainContent.Add(
            new ApplicationNavigationBanner(ApplicationId.Id, Title)
            {
                { "Settings", ApplicationAllSettingsPage.BuildUrl(ApplicationId) }
            },
            new ContentContainer(
                new SolidTabs(
                    new Tab(new A(BuildUrl(ApplicationId, false), "Database Connections"), selected: true),
                    new Tab(new A(ChangeScriptsOverviewPage.BuildUrl(ApplicationId.Id), "SQL Scripts"))
                ),
                warningBox,
                dbTable,
                new ActionButtonContainer(addButton)
                {
                    Visible = Privobex.BuildMaster.Web.Security.WebUserContext.CanPerformTask(BuildMasterSecuredTask.DatabaseChangeScripts_ManageChangeScripts, applicationId: ApplicationId.Id)
                }
            )
        );
    }
}
