/*
 * Renders a server's detail page from one lookup by the query-string ID: name, OS, Docker engine,
 * agent type and encryption, live agent status, environments, roles, variables and recent error
 * logs. The stored agent XML is deserialized to pick the matching edit page and to decide which
 * rows show. Agent status is drawn on the server at first, then refreshed by client script that
 * calls the GetServerStatus AJAX method. That method returns HTML built by the same
 * GetServerStatusBlock helper, so both paths render status identically. Edit and assign links
 * appear only for users who can manage infrastructure while infrastructure sync is off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Agents.Local;
using Privobex.BuildMaster.Extensibility.Agents.PowerShell;
using Privobex.BuildMaster.Extensibility.Agents.Ssh;
using Privobex.BuildMaster.Extensibility.Agents.Tcp;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Documentation;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.WebApplication.Pages.Administration.ErrorLogs;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers.Editing;
using Privobex.Security;
using Privobex.Web.Handlers;
using static Privobex.PrivobexLib.Util;


using Div = Privobex.Web.Controls.SimpleHtml.Div;
using A = Privobex.Web.Controls.SimpleHtml.A;
using P = Privobex.Web.Controls.SimpleHtml.P;
using Span = Privobex.Web.Controls.SimpleHtml.Span;
using I = Privobex.Web.Controls.SimpleHtml.I;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers;

[PageTitle("Server Details")]
[CanonicalUrl("/administration/environments/servers/server")]
internal sealed class ServerDetailsPage : BuildMasterSimplePage, IPrivilegesValidator
{
    [QueryStringArgument]
    public int ServerId { get; set; }

    public static string BuildUrl(int serverId) => HttpArgumentProvider.BuildUrl<ServerDetailsPage>(Arg("ServerId", serverId));

    protected override async Task CreateChildControlsAsync()
    {
        Data.Tables.Servers server;
        var canManage = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure);
        IList<LogMessages_Extended> logItems;
        DB.Outputs.Servers_GetServer data;
        // Server, environments, roles and logs are all read inside one context, which is disposed
        // before any controls are built.
        using (var db = new DB.Context())
        {
            data = await db.Servers_GetServerAsync(this.ServerId);
            server = data.Servers.FirstOrDefault();
            // An unknown ID ends the request with a 404 before any rendering.
            if (server == null)
                throw new HttpException((int)HttpStatusCode.NotFound, $"Server ID={this.ServerId} not found.");

            var logGetData = await db.Servers_GetServerLogsAsync(server.Server_Id, 10);
            logItems = logGetData;
        }

        this.Title = server.Server_Name + " Server";

        BuildMasterAgent agent = null;
        // A missing configuration, or one that throws a CryptographicException while being read,
        // leaves agent null. The page then shows "not configured" and no edit link target.
        if (!string.IsNullOrEmpty(server.Agent_Configuration))
        {
            try { agent = Persistence.DeserializeFromPersistedObjectXml<BuildMasterAgent>(server.Agent_Configuration, true); } catch (System.Security.Cryptography.CryptographicException) { }
        }

        // Each known agent type maps to its own edit page. Any other type, including null, yields
        // a null URL for the edit link.
        var editPageUrl = agent switch
        {
            TcpAgent tcp => EditPrivobexPushAgentPage.BuildUrl(server.Server_Id),
            PullTcpAgent ptcp => EditPrivobexPullAgentPage.BuildUrl(server.Server_Id),
            PowerShellAgent powerShell => EditPowerShellAgentPage.BuildUrl(server.Server_Id),
            SshAgent ssh => EditSshAgentPage.BuildUrl(server.Server_Id),
            LocalAgent => EditLocalAgentPage.BuildUrl(server.Server_Id),
            _ => null
        };

        
        // Emits a document-ready call that passes the status AJAX URL, with this server's ID
        // appended, and the ID of the element to refresh. That ID must match the one set on the
        // Agent status cell below.
        this.HeadContent.Add(new RenderJQueryDocReadyDelegator(w =>
        {
            w.Write("ServerDetailsPage.Init(");
            JavaScript.WriteJson(w, new
            {
                url = Ajax.GetUrl(GetServerStatus) + "?serverId=" + server.Server_Id,
                containerId = "server-status-container",
            });
            w.Write(");");
        }));

        // Prefers the native Docker version, then the WSL one. When the WSL version is null or
        // empty, the concatenation is exactly " (WSL)", which is the value NullIf is told to
        // discard, so the chain falls through to "Not available" with an install link.
        var dockerVersionText = (object)server.ServerInformation.DockerVersion 
            ?? (object)AH.NullIf(server.ServerInformation.WslDockerVersion + " (WSL)", " (WSL)")
            ?? new SimplePageControl(new I("Not available"), " ", new A(InstallDockerPage.BuildUrl(this.ServerId), "[install Docker]").ToModalLink());

        // A string here means some Docker version was found, so a link to view containers is
        // added. The install fallback is already a control and skips this.
        if (dockerVersionText is string)
        {
            dockerVersionText = new SimplePageControl(dockerVersionText, " ", new A(ViewDockerHostPage.BuildUrl(this.ServerId), "[view containers]").ToModalLink());
            // When both engines are reported, the primary version is muted and a warning block
            // lists the WSL version, whose tooltip says Docker for Windows takes precedence.
            if (!string.IsNullOrEmpty(server.ServerInformation.DockerVersion) && !string.IsNullOrEmpty(server.ServerInformation.WslDockerVersion))
            {
                dockerVersionText = new InfoBlock(InfoBlockType.Muted, dockerVersionText) { Solid = false };
                dockerVersionText = new SimplePageControl(dockerVersionText, new Div(new InfoBlock(InfoBlockType.Warning, server.ServerInformation.WslDockerVersion + " (WSL)") { Solid = false, Title = "When Docker for Windows and Docker on WSL are on the same server, Docker for Windows will be prefered for operations." }) { Style = "margin-top:10px;" });
            }
        }

        // The edit link is hidden when the user cannot manage infrastructure or infrastructure
        // sync is on. Rows that don't apply to the agent type are made invisible rather than
        // omitted.
        var serverDetails = new TitledContainer(new TitledContainerHeading("Details", new ModalHyperLink(editPageUrl, "edit") { Visible = canManage && !BuildMasterConfig.InfrastructureSync.Enabled }), new StyledTable(
                new StyledTableRow("Name:", 
                    new StyledTableCell(server.Server_Name, 
                        new I(" (local server)") { Visible = agent is LocalAgent }
                    )
                ),
                new StyledTableRow("Operating system:", AH.CoalesceString(server.ServerInformation.OperatingSystem, "unknown")),
                new StyledTableRow("Docker engine:", dockerVersionText),
                new StyledTableRow("Agent type:", new StyledTableCell(agent?.GetDescription(server) ?? new RichDescription("not configured"))) { Visible = agent is not LocalAgent},
                new StyledTableRow("Encryption:", (agent as TcpAgent)?.EncryptionKey != null ? "AES" : (agent as TcpAgent)?.SslRequired ?? false ? "SSL" : "None") { Visible = agent is TcpAgent },
                new StyledTableRow("Agent status:", new StyledTableCell(GetServerStatusBlock(server)) { ID = "server-status-container" }) { Visible = agent is not LocalAgent },
                new StyledTableRow("Environment:", new InlineButtonContainer(data.Environments_Extended.Select(e => new Privobex.BuildMaster.Web.WebApplication.Controls.EnvironmentButtonLink(e)), new I("none") { Visible = data.Environments_Extended.Count == 0 }) { Small = true })
            )
        );
        // The roles table shows either the role buttons or a "no roles" message, switched on the
        // role count.
        var roles = new TitledContainer(new TitledContainerHeading("Server Roles", new ModalHyperLink(AssignServerRolesPage.BuildUrl(server.Server_Id), "assign roles") { Visible = canManage && !BuildMasterConfig.InfrastructureSync.Enabled }), new StyledTable(
            new StyledTableRow(
                new StyledTableCell(new InlineButtonContainer(data.ServerRoles_Extended.Select(r => new Privobex.BuildMaster.Web.WebApplication.Controls.ServerRoleButtonLink(r))) { Small = true, Visible = data.ServerRoles_Extended.Count > 0 }, new Span("This server does not have any assigned roles.") { Visible = data.ServerRoles_Extended.Count == 0 })
            )
        ));
        var errorTable = new StyledTable(new StyledTableHeaderRow("Message", "Date"));
        foreach (var log in logItems)
        {
            errorTable.Rows.Add(new StyledTableRow(new ModalHyperLink { InnerText = log.Message_Text, Href = ViewLogMessagePage.BuildUrl(log.LogMessage_Id) }, new Span(WUtil.FormatUtcDateTime(log.Logged_Date, DateTimeFormat.DateTimeMedium))));
        }
        // An empty log list gets one message row spanning both columns, so the table never renders
        // with only a header.
        if (logItems.Count == 0)
        {
            errorTable.Rows.Add(new StyledTableRow(new StyledTableCell("No errors reported for this server.") { ColumnSpan = 2 }));
        }

        // The error section is built for every viewer but made visible only to users who can
        // manage infrastructure.
        this.MainContent.Add(
            new BreadcrumbBanner{
            { "Admin", AdministrationOverviewPage.BuildUrl() },
            { "Servers", ListServersPage.BuildUrl() },
            server.Server_Name
            },
            new ContentContainer(
            new InfrastructureSyncWarningBox(),
            new TwoColumnContainer(
                serverDetails, 
                new Div(new VariableSummary(new SimpleBuildMasterContext(serverId: server.Server_Id)))
            ),
            roles,
            new TitledContainer("Server Errors", errorTable) { Visible = canManage }
            )
        );
    }
    /// <summary>
    /// AJAX endpoint that the page script polls to refresh the status cell. int.Parse throws when
    /// serverId is missing or not a number, and First throws when no server has that ID.
    /// </summary>
    [Privobex.Web.Handlers.AjaxMethod, Privobex.Web.Handlers.WriteExceptionsAsText]
    private static async Task GetServerStatus(AhHttpContext context)
    {
        var serverId = int.Parse(context.Request.QueryString["serverId"]);

        context.Response.ContentType = "application/json";
        var serversTask = DB.Servers_GetServerAsync(serverId);
        var container = GetServerStatusBlock((await serversTask).Servers.First());

        // Replies with JSON whose content property holds the rendered status block's HTML.
        JavaScript.WriteJson(context.Response.Output, new
        {
            content = container.ToString()
        });
    }
    /// <summary>
    /// Builds the status badge shared by the first render and the AJAX refresh. Inactive servers
    /// always show a muted "Inactive" badge, whatever their status code.
    /// </summary>
    private static InfoBlock GetServerStatusBlock(Data.Tables.Servers server)
    {
        if (!server.Active_Indicator)
            return new InfoBlock("Inactive") { BlockType = InfoBlockType.Muted, Solid = false };
        // Status codes match case-insensitively. For example, "ready" and "READY" both give
        // Success, and LOCKD and OUTDT give Warning.
        var type = AH.Switch<string, InfoBlockType>(server.ServerStatus_Code, StringComparer.OrdinalIgnoreCase)
            .Case("CHKST", InfoBlockType.Information)
            .Case("ERROR", InfoBlockType.Error)
            .Case("EXECU", InfoBlockType.Information)
            .Case("FORCE", InfoBlockType.Information)
            .Case("LOCKD", InfoBlockType.Warning)
            .Case("OUTDT", InfoBlockType.Warning)
            .Case("READY", InfoBlockType.Success)
            .Case("UNKWN", InfoBlockType.None)
            .Case("UPDAT", InfoBlockType.Information)
            .End();

        // The label comes from the status domain's name for the code. The badge is solid only when
        // the code is exactly "ERROR", a case-sensitive test unlike the switch above.
        return new InfoBlock(Data.Domains.ServerStatus.GetName(server.ServerStatus_Code)) { BlockType = type, Solid = server.ServerStatus_Code == "ERROR" };
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }

    /// <summary>
    /// Adds the page's own client script alongside the document-ready ServerDetailsPage.Init call
    /// written into the head.
    /// </summary>
    protected override void AddSideBySideResources() => this.IncludeClientResource(new JavascriptResource("/pages/infrastructure/servers/serverdetailspage.cs.js"));
}
