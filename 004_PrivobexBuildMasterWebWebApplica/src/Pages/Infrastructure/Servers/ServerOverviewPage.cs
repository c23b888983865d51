/*
 * Renders a filterable table of servers showing each one's status, agent kind, environments and
 * roles, plus an upgrade notice for outdated agents. On page build it reads environments, servers,
 * roles and role assignments in one database context and joins them into one tuple per server. It
 * then filters those tuples by the four optional query-string values and adds a table row for each
 * that passes. The dropdowns are bound to the table through a SimpleFilter in the head. A startup
 * script receives the URL of a static AJAX method that returns every server's current status as
 * JSON, and a postback button runs a server check and then reloads the page without filters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB;
using static Privobex.BuildMaster.Data.DB.Outputs;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Agents.Local;
using Privobex.BuildMaster.Extensibility.Agents.PowerShell;
using Privobex.BuildMaster.Extensibility.Agents.Ssh;
using Privobex.BuildMaster.Extensibility.Agents.Tcp;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers.Editing;
using Privobex.Licensing;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers
{
    [LicenseNotRequired]
    [PageTitle("Servers")]
    [CanonicalUrl("/administration/environments/servers")]
    internal sealed class ServerOverviewPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Holds either a code from the ServerStatus domain or the literal "Inactive"; null applies
        /// no status filter.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Status { get; set; }
        /// <summary>
        /// The value -1 keeps only servers in no environment, and any other value keeps servers
        /// linked to that environment.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? EnvironmentId { get; set; }
        /// <summary>
        /// The value -1 keeps only servers with no role, and any other value keeps servers assigned
        /// that role.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ServerRoleId { get; set; }
        /// <summary>
        /// Compared with the root element name of the server's agent configuration XML; the
        /// dropdown supplies agent type full names.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string AgentType { get; set; }

        /// <summary>
        /// Carries only the environment and role filters, so Status and AgentType are dropped;
        /// called with no arguments it yields the unfiltered page.
        /// </summary>
        public static string BuildUrl(int? environmentId = null, int? serverRoleId = null)
        {
            return HttpArgumentProvider.BuildUrl<ServerOverviewPage>(Arg(nameof(EnvironmentId), environmentId), Arg(nameof(ServerRoleId), serverRoleId));
        }

        protected override void IncludePageClientResources()
        {
            base.IncludePageClientResources();
            // Defines the inedobm_serveroverview function that the document-ready script at the
            // end of CreateChildControlsAsync calls.
            this.IncludeClientResource(new JavascriptResource("/Resources/jQuery/inedobm/inedobm_serveroverview.js"));
        }
        protected override async System.Threading.Tasks.Task CreateChildControlsAsync()
        {
            // Computed once and reused for agent descriptions, the upgrade notice and the add
            // buttons; the per-row delete link checks the same task again.
            var canManageServers = Privobex.BuildMaster.Web.Security.WebUserContext.CanPerformTask(Privobex.Security.BuildMasterSecuredTask.Infrastructure_ManageInfrastructure);

            // Version of the agents library loaded in this process; active servers that report a
            // lower agent version count as upgradable.
            var privobexAgentsVersion = typeof(AgentEndpoint).Assembly.GetName().Version;
            Environments_GetEnvironmentsAndServers info;
            SortedList<int, ServerRoles_Extended> allRoles;
            ILookup<int, ServerRoles_Extended> allServerRoles;
            // All data is materialized inside this block, so the context can be disposed before
            // any control is built.
            using (var db = new Privobex.BuildMaster.Data.DB.Context())
            {
                info = await db.Environments_GetEnvironmentsAndServersAsync(includeServers: true);
                // Keyed by role id; the indexer in the next statement requires every assigned role
                // id to be present here.
                allRoles = (await db.ServerRoles_GetServerRolesAsync()).ToSortedList(r => r.ServerRole_Id);
                // Grouped by server id; a server with no assignments gets an empty sequence rather
                // than a missing key.
                allServerRoles = (await db.ServerRoles_GetServerRoleServersAsync())
                    .ToLookup(r => r.Server_Id, r => allRoles[r.ServerRole_Id]);
            }

            // The "any" option is passed separately, so it stays first while the statuses and the
            // extra "Inactive" entry are sorted by display text.
            var filterStatus = new Select(
                new Option("any", ""),
                Data.Domains.ServerStatus.GetValues().Select(s => new Option(Data.Domains.ServerStatus.GetName(s), s))
                .Concat(new[] { new Option("Inactive", "Inactive") })
                .OrderBy(o => o.InnerText)
            );
            var filterEnvironment = new Select(
                new Option("any", ""),
                info.Environments_Extended.OrderBy(e => e.Display_Sequence)
                    .Select(e => new Option(e.Environment_Name, e.Environment_Id.ToString()))
            );
            // Appended after the sorted environments so "(none)" comes last; its value -1 is the
            // sentinel the filter checks.
            filterEnvironment.Items.Add(new Option("(none)", "-1"));
            var filterAgentType = new Select(
                new Option("any", string.Empty),
                new Option("Privobex", typeof(TcpAgent).FullName),
                new Option("Privobex Listener", typeof(PullTcpAgent).FullName),
                new Option("Local", typeof(LocalAgent).FullName),
                new Option("SSH", typeof(SshAgent).FullName),
                new Option("PowerShell", typeof(PowerShellAgent).FullName)
            );
            var filterServerRole = new Select(
                new Option("any", string.Empty),
                allRoles.Values.OrderBy(r => r.ServerRole_Name)
                    .Select(r => new Option(r.ServerRole_Name, r.ServerRole_Id.ToString()))
            );
            filterServerRole.Items.Add(new Option("(none)", "-1"));

            // Typed as object so the content array can take either the empty string or the InfoBox
            // built below.
            var warning = (object)string.Empty;
            
            // Returns false at the first failing criterion, checked in the order environment,
            // role, status, agent type; with every argument null each server passes.
            Func<(Data.Tables.Servers server, List<Environments_Extended> environments, List<ServerRoles_Extended> roles), bool> filter = s =>
            {
                if (this.EnvironmentId != null && this.EnvironmentId != -1)
                {
                    if (!s.environments.Any(e => e.Environment_Id == this.EnvironmentId))
                        return false;
                }
                else if (this.EnvironmentId != null && this.EnvironmentId == -1)
                {
                    if (s.environments.Count != 0)
                        return false;
                }

                if (this.ServerRoleId != null && this.ServerRoleId != -1)
                {
                    if (!s.roles.Any(r => r.ServerRole_Id == this.ServerRoleId))
                        return false;
                }
                else if (this.ServerRoleId != null && this.ServerRoleId == -1)
                {
                    if (s.roles.Count != 0)
                        return false;
                }

                // For example, Status "READY" keeps active servers whose code is READY and drops
                // an inactive server with the same code, while "Inactive" keeps only inactive
                // servers whatever their code.
                if (this.Status != null)
                {
                    if (this.Status == "Inactive" && s.server.Active_Indicator)
                        return false;

                    if (this.Status != "Inactive" && (this.Status != s.server.ServerStatus_Code || !s.server.Active_Indicator))
                        return false;
                }

                // Runs only when AgentType is set, and it parses the configuration XML again for
                // each server it checks.
                if (this.AgentType != null && XElement.Parse(s.server.Agent_Configuration).Name != this.AgentType)
                    return false;

                return true;
            };

            // A group join collects each server's environment links, which are then joined to the
            // environment list on a nullable id. Links whose environment is not in that list drop
            // out, environments are ordered by display sequence, and roles by name.
            var servers = (from s in info.Servers
                           join e in info.EnvironmentServers_Extended on s.Server_Id equals e.Server_Id into serverEnvironments
                           select (server: s, environments: serverEnvironments.Join(info.Environments_Extended, es => es.Environment_Id, env => (int?)env.Environment_Id, (es, env) => env).OrderBy(env => env.Display_Sequence).ToList(), roles: allServerRoles[s.Server_Id].OrderBy(r => r.ServerRole_Name).ToList()))
                          .ToList();

            // Deferred query, so the filter and sort run again for each enumeration: once for
            // currentServers and once for the row loop. Active servers come first, then all are
            // ordered by name.
            var filteredServers = servers
                .Where(filter)
                .OrderByDescending(s => s.server.Active_Indicator)
                .ThenBy(s => s.server.Server_Name);

            // A server is included only if it is active and its Agent_Version parses and is lower;
            // for example 1.2 against 2.0 is included, while an empty or unparsable version is
            // skipped.
            var currentServers = filteredServers
                .Where(s => Version.TryParse(s.server.Agent_Version, out var agentVersion) && agentVersion < privobexAgentsVersion && s.server.Active_Indicator)
                .Select(s => s.server.Server_Id)
                .ToArray();

            // The notice appears only to users who can manage infrastructure, and only when at
            // least one listed server qualifies.
            if (canManageServers && currentServers.Length > 0)
            {
                // The upgrade page receives the qualifying ids joined by commas, for example
                // "3,7,12".
                warning = InfoBox.Info(
                    new P(
                        new A("https://docs.agentvendor.example/agent/versions", $"Version {privobexAgentsVersion.Major}") { Target = "_blank" },
                        " of the Privobex Agent is available."
                    ),
                    new P(
                        "This version enables ",
                        new A("https://docs.agentvendor.example/deployments/run-as-different-user", "run-as support for Operations") { Target = "_blank" },
                        " process isolation, and having multiple BuildMaster instances communicate with the same agent."
                    ),
                    new ActionButtonContainer(
                        new OpenModalButtonLink(
                            UpgradeAgentPage.BuildUrl(string.Join(",", currentServers)),
                            "Select Servers to Update..."
                        )
                    )
                );
            }


            // The header row counts toward Rows, which is why the empty-table check below compares
            // against one.
            var serverTable = new StyledTable(
                new StyledTableHeaderRow("Server", "Status", "Agent", "Environments", "Roles", new StyledTableHeaderCell())
            )
            {
                Class = "servers-list"
            };

            foreach (var s in filteredServers)
            {
                // Any failure while resolving the type or its DisplayName leaves the cell as
                // "Unknown" rather than failing the page.
                string agentName;
                try
                {
                    var configurationXml = XElement.Parse(s.server.Agent_Configuration);
                    // Builds an assembly-qualified type name from the root element's local name
                    // and its Assembly attribute.
                    var typeName = configurationXml.Name.LocalName + "," + (string)configurationXml.Attribute("Assembly");
                    var type = Type.GetType(typeName, true);
                    agentName = System.Reflection.CustomAttributeExtensions.GetCustomAttribute<DisplayNameAttribute>(type).DisplayName;
                    // Strips a trailing " Agent" regardless of case, so a display name of "SSH
                    // Agent" becomes "SSH".
                    if (agentName.EndsWith(" Agent", StringComparison.OrdinalIgnoreCase))
                    {
                        agentName = agentName.Substring(0, agentName.Length - " Agent".Length);
                    }
                }
                catch
                {
                    agentName = "Unknown";
                }

                // Filled from a full deserialization of the agent; errors show an italic notice
                // with the exception message as its tooltip.
                object agentDescription;
                try
                {
                    var agent = Persistence.DeserializeFromPersistedObjectXml<BuildMasterAgent>(s.server.Agent_Configuration, true);
                    agentDescription = agent.GetDescription(s.server);
                }
                catch (Exception ex)
                {
                    agentDescription = new I("Error reading agent") { Title = ex.Message };
                }

                // The live status code is looked up only for active servers, and inactive ones get
                // "UNKWN". The delete link is hidden while infrastructure sync is enabled.
                serverTable.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell(
                            new A(ServerDetailsPage.BuildUrl(s.server.Server_Id), s.server.Server_Name) { Class = "ServerIcon" },
                            new Div(agentDescription) { Visible = canManageServers, Class = "description" }
                        ),
                        new Div(new ServerStatus { ServerID = s.server.Server_Id, Title = s.server.Server_Name, StatusCode = s.server.Active_Indicator ? BuildMasterServiceMessenger.GetServerStatus(s.server.Server_Id).Status : "UNKWN", IsActive = s.server.Active_Indicator }) { Style = "width: 100px;" },
                        agentName,
                        new StyledTableCell(new InlineButtonContainer(s.environments.Select(e => new EnvironmentButtonLink(e))) { Small = true, Visible = s.environments.Count > 0 }, new I("none") { Visible = s.environments.Count == 0 }),
                        new StyledTableCell(new InlineButtonContainer(s.roles.Select(r => new ServerRoleButtonLink(r))) { Small = true, Visible = s.roles.Count > 0 }, new I("none") { Visible = s.roles.Count == 0 }),
                        new ActionButtonContainer(
                            new ModalHyperLink
                            {
                                Class = "SmallDeleteButton",
                                Href = DeleteServerPage.BuildUrl(s.server.Server_Id),
                                Visible = Privobex.BuildMaster.Web.Security.WebUserContext.CanPerformTask(Privobex.Security.BuildMasterSecuredTask.Infrastructure_ManageInfrastructure) && !Privobex.BuildMaster.BuildMasterConfig.InfrastructureSync.Enabled
                            }
                        )
                    )
                );
            }

            // Only the header row is present, so a single full-width row of six columns explains
            // the empty result.
            if (serverTable.Rows.Count == 1)
            {
                serverTable.Rows.Add(new StyledTableRow(new StyledTableCell("There are no servers that match the filter criteria.") { ColumnSpan = 6 }));
            }

            // Binds each dropdown to the query-string argument of the same name so choosing a
            // value filters the table.
            var settingsFilter = new SimpleFilter(serverTable)
            {
                {nameof(Status), filterStatus},
                {nameof(EnvironmentId), filterEnvironment},
                {nameof(AgentType), filterAgentType},
                {nameof(ServerRoleId), filterServerRole}
            };

            this.HeadContent.Add(settingsFilter);

            this.MainContent.Add(
                new SimpleAdministrationBanner(
                    this.Title,
                    new BannerSection("Status:", filterStatus),
                    new BannerSection("Environment:", filterEnvironment),
                    new BannerSection("Server role:", filterServerRole),
                    new BannerSection("Agent type:", filterAgentType)
                ),
                new ContentContainer(
                    new object[]
                    {
                        new InfrastructureSyncWarningBox(),
                        warning,
                        new TitledContainer(
                            new TitledContainerHeading(
                                "Servers",
                                new ActionButtonContainer(
                                    new ModalHyperLink(SelectAgentTypePage.BuildUrl(), "add")
                                    {
                                        Visible = canManageServers
                                    }
                                )
                            ),
                            serverTable,
                            new ActionButtonContainer(
                                new LeftAlignedButtonContainer(
                                    new PostBackButtonLink("Refresh Statuses", this.RefreshStatuses) { Class = "button solid grey" }
                                ),
                                new OpenModalButtonLink
                                {
                                    Href = SelectAgentTypePage.BuildUrl(),
                                    InnerText = "Add Server"
                                }
                            )
                            {
                                // Hides both the refresh and the add buttons while infrastructure
                                // sync is enabled, even for managers.
                                Visible = canManageServers && !Privobex.BuildMaster.BuildMasterConfig.InfrastructureSync.Enabled
                            }
                        )
                    }
                )
            );

            // Emits inedobm_serveroverview({ GetStatusesUrl: ... }) on document ready, passing the
            // AJAX endpoint for GetCurrentServerStatuses.
            this.HeadContent.Add(
                new RenderJQueryDocReadyDelegator(w =>
                {
                    w.Write("inedobm_serveroverview(");
                    Privobex.PrivobexLib.Util.JavaScript.WriteJson(w, new { GetStatusesUrl = Ajax.GetUrl(GetCurrentServerStatuses) });
                    w.Write(");");
                })
            );
        }

        /// <summary>
        /// Starts the executer named "Server Checker", then redirects to BuildUrl() with no
        /// arguments, which clears every filter.
        /// </summary>
        private void RefreshStatuses()
        {
            BuildMasterServiceMessenger.RunExecuter("Server Checker");
            this.RedirectAndCompleteRequest(BuildUrl());
        }

        [Privobex.Web.Handlers.AjaxMethod, Privobex.Web.Handlers.WriteExceptionsAsText]
        private static void GetCurrentServerStatuses(Privobex.Web.AhHttpContext context)
        {
            context.Response.ContentType = "application/json";
            Privobex.PrivobexLib.Util.JavaScript.WriteJson(context.Response.Output,
                BuildMasterServiceMessenger.GetServerStatuses().Select(s =>
                    new
                    {
                        id = s.ServerId,
                        statusType = ServerStatus.GetBlockType(s.Status, true).ToString().ToLowerInvariant(),
                        statusName = Data.Domains.ServerStatus.GetName(s.Status)
                    }
                )
            );
        }

        /// <summary>
        /// Empty body; whether management controls appear is decided inside
        /// CreateChildControlsAsync through CanPerformTask.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/infrastructure/servers/serveroverviewpage.cs.css"));
        }

        /// <summary>
        /// This nested class hides the domain type of the same name inside the page, which is why
        /// domain lookups use Data.Domains.ServerStatus.
        /// </summary>
        private sealed class ServerStatus : InfoBlock
        {
            public int ServerID { get; set; }
            public string StatusCode { get; set; }
            public bool IsActive { get; set; } = true;

            protected override System.Threading.Tasks.Task InitializeAsync()
            {
                this.Solid = false;
                // Builds the element id from the same server id that the AJAX response returns as
                // id, for example "server-42".
                this.ID = "server-" + this.ServerID.ToString();
                this.BlockType = GetBlockType(this.StatusCode, this.IsActive);
                // Inactive servers always read "Inactive", whatever StatusCode holds.
                this.InnerText = this.IsActive ? Data.Domains.ServerStatus.GetName(this.StatusCode) : "Inactive";
                return base.InitializeAsync();
            }

            /// <summary>
            /// Inactive servers and any unlisted code, including "UNKWN", map to Default; otherwise
            /// READY maps to Success, EXECU, CHKST and UPDAT to Executing, LOCKD and OUTDT to
            /// Warning, and ERROR to Error.
            /// </summary>
            internal static InfoBlockType GetBlockType(string serverStatusCode, bool active)
            {
                if (!active)
                    return InfoBlockType.Default;
                else if (serverStatusCode == "READY")
                    return InfoBlockType.Success;
                else if (serverStatusCode == "EXECU" || serverStatusCode == "CHKST" || serverStatusCode == "UPDAT")
                    return InfoBlockType.Executing;
                else if (serverStatusCode == "LOCKD" || serverStatusCode == "OUTDT")
                    return InfoBlockType.Warning;
                else if (serverStatusCode == "ERROR")
                    return InfoBlockType.Error;
                else
                    return InfoBlockType.Default;
            }
        }
    }
}
