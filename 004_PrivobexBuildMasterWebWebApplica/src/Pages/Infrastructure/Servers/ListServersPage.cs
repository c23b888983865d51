/*
 * Renders the server list page, with filters and a bulk-edit mode, and hosts two modal pages that
 * edit or delete the servers selected in that list. CreateChildControlsAsync loads environments,
 * servers and roles in one database context and builds dropdown options from them. It then joins
 * each server to its environments and roles, filters the rows by the optional query-string
 * arguments, and renders one table row per server. The page script is handed the URL of
 * GetCurrentServerStatuses so it can refresh the status blocks. The modal pages read the selected
 * row ids from the parent table "servers", show their names through GetServerNames, and apply
 * changes per server after checking the user's permission on each one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers.Editing;
using Privobex.BuildMaster.Web.Security;
using static Privobex.PrivobexLib.Util;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers
{
    /// <summary>
    /// Filterable table of all servers; the query-string properties below drive both the row filter
    /// and the dropdowns' initial state.
    /// </summary>
    [PageTitle("Servers")]
    [Privobex.Licensing.LicenseNotRequired]
    [CanonicalUrl("/administration/environments/servers")]
    internal sealed class ListServersPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Status badge for one row, whose look and text depend on whether the server is active and
        /// what its status code is.
        /// </summary>
        private sealed class ServerStatus : InfoBlock
        {
            public int ServerID { get; set; }
            public string StatusCode { get; set; }
            /// <summary>
            /// Defaults to true, so a badge built without setting IsActive shows the status code's
            /// name.
            /// </summary>
            public bool IsActive { get; set; } = true;

            /// <summary>
            /// Sets the element ID to server-&lt;id&gt;, for example server-12, so each badge has a
            /// distinct ID. It takes its colour from GetBlockType and shows "Inactive" instead of
            /// the status name when the server is not active.
            /// </summary>
            protected override async Task InitializeAsync()
            {
                this.Solid = false;
                this.ID = "server-" + this.ServerID.ToString();
                this.BlockType = ServerStatus.GetBlockType(this.StatusCode, this.IsActive);
                this.InnerText = this.IsActive
                    ? Privobex.BuildMaster.Data.Domains.ServerStatus.GetName(this.StatusCode)
                    : "Inactive";
                await base.InitializeAsync();
            }
            /// <summary>
            /// Maps a status code to a badge colour, and is shared with the AJAX status endpoint so
            /// both give the same mapping. Inactive servers are always Secondary whatever their
            /// code. For active servers, READY maps to Success, EXECU, CHKST and UPDAT to Working,
            /// LOCKD and OUTDT to Warning, and ERROR to Error. Any other code, including UNKWN,
            /// falls back to Secondary.
            /// </summary>
            internal static InfoBlockType GetBlockType(string serverStatusCode, bool active)
            {
                if (!active) return InfoBlockType.Secondary;
                else if (serverStatusCode == "READY") return InfoBlockType.Success;
                else if (serverStatusCode == "EXECU" || serverStatusCode == "CHKST" || serverStatusCode == "UPDAT") return InfoBlockType.Working;
                else if (serverStatusCode == "LOCKD" || serverStatusCode == "OUTDT") return InfoBlockType.Warning;
                else if (serverStatusCode == "ERROR") return InfoBlockType.Error;
                else return InfoBlockType.Secondary;
            }
        }

        /// <summary>
        /// Status code to filter by; the special value "Inactive" selects inactive servers instead
        /// of matching a code.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Status { get; set; }
        /// <summary>
        /// Environment filter; -1 selects servers that belong to no environment.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? EnvironmentId { get; set; }
        /// <summary>
        /// Role filter; -1 selects servers that have no role.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ServerRoleId { get; set; }
        /// <summary>
        /// Compared case-insensitively with the agent display value.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string AgentType { get; set; }
        /// <summary>
        /// Compared against the lowercased operating system; "unspecified" selects servers that
        /// report none.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string OperatingSystem { get; set; }
        /// <summary>
        /// When true, table rows become selectable and the bulk-edit info box is shown.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool BulkEdit { get; set; }

        /// <summary>
        /// Builds a link to this page carrying only the given arguments; for example,
        /// BuildUrl(bulkEdit: true) is the target of the Bulk Edit link.
        /// </summary>
        public static string BuildUrl(int? environmentId = null, int? serverRoleId = null, bool? bulkEdit = null) => HttpArgumentProvider.BuildUrl<ListServersPage>(Arg(nameof(EnvironmentId), environmentId), Arg(nameof(ServerRoleId), serverRoleId), Arg(nameof(BulkEdit), bulkEdit));

        protected override void IncludePageClientResources()
        {
            base.IncludePageClientResources();
            
            this.IncludeClientResource(new JavascriptResource("/Resources/jQuery/inedobm/inedobm_serveroverview.js"));
        }
        protected override async Task CreateChildControlsAsync()
        {
            // Controls whether the agent description and the add, bulk edit and refresh button
            // group are shown.
            var canManageServers = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure);

            DB.Outputs.Environments_GetEnvironmentsAndServers info;
            SortedList<int, ServerRoles_Extended> allRoles;
            ILookup<int, ServerRoles_Extended> allServerRoles;
            // All three lists are read in one context before any controls are built.
            using (var db = new DB.Context())
            {
                info = await db.Environments_GetEnvironmentsAndServersAsync(true);

                // Roles are keyed by id so the role-server rows can be turned into full role
                // records.
                allRoles = (await db.ServerRoles_GetServerRolesAsync()).ToSortedList(r => r.ServerRole_Id);
                // Lookup from server id to its roles; a server with no entries yields an empty
                // sequence rather than failing.
                allServerRoles = (await db.ServerRoles_GetServerRoleServersAsync()).ToLookup(r => r.Server_Id, r => allRoles[r.ServerRole_Id]);
            }

            // Status options are every known code plus a synthetic "Inactive" entry, ordered by
            // display text.
            var statusOpt = new Select(
                new Option("any", ""),
                Privobex.BuildMaster.Data.Domains.ServerStatus.GetValues().Select(s => new Option(Privobex.BuildMaster.Data.Domains.ServerStatus.GetName(s), s)).Concat(new[] { new Option("Inactive", "Inactive") }).OrderBy(o => o.InnerText)
            );

            var envOpt = new Select(
                new Option("any", ""),
                info.Environments_Extended.OrderBy(e => e.Display_Sequence).Select(e=> new Option(e.Environment_Name, e.Environment_Id.ToString()))
            );
            // Value -1 matches the EnvironmentId filter's "no environments" case.
            envOpt.Items.Add(new Option("(none)", "-1"));
            
            // One option per distinct agent display value, sorted; the value is the display text
            // itself, which the AgentType filter compares case-insensitively.
            var typeOpt = new Select(
                [
                    new Option("any", string.Empty),
                    .. info.Servers.GroupBy(s => s.AgentDisplay.Value)
                        .OrderBy(s => s.Key)
                        .Select(s =>
                            new Option(s.Key))
                ]
            );

            var roleOpt = new Select(
                new Option("any", string.Empty),
                allRoles.Values.OrderBy(r => r.ServerRole_Name).Select(r => new Option(r.ServerRole_Name, r.ServerRole_Id.ToString()))
            );
            // Value -1 matches the ServerRoleId filter's "no roles" case.
            roleOpt.Items.Add(new Option("(none)", "-1"));

            // The group join keeps servers that have no environment rows. Each tuple holds the
            // server, its environments sorted by display sequence, and its roles sorted by name.
            var info2 = (
                from s in info.Servers
                join e in info.EnvironmentServers_Extended on s.Server_Id equals e.Server_Id into envServer
                select (
                    s,
                    envServer.Join(info.Environments_Extended, es => es.Environment_Id, env => (int?)env.Environment_Id, (es, env) => env).OrderBy(env => env.Display_Sequence).ToList(),
                    allServerRoles[s.Server_Id].OrderBy(r => r.ServerRole_Name).ToList()
                )).ToList();

            // Operating systems are deduplicated case-insensitively and given lowercased values,
            // because the filter lowercases the server's value before comparing. For example,
            // "Windows" and "windows" collapse into one option with the value "windows".
            var osOpt = new Select(
                [
                    new Option("any", string.Empty),
                    .. info2.Select(s => s.Item1?.ServerInformation?.OperatingSystem)
                         .Where(s => !String.IsNullOrEmpty(s))
                         .Distinct(StringComparer.OrdinalIgnoreCase)
                         .Select(os => new Option(os, os.ToLower())),
                    new Option("Unspecified", "unspecified")
                ]
            );

            // Each clause passes when its argument is null. With Status "Inactive", only inactive
            // servers pass. With any other Status, a server passes only if it is active and its
            // code equals Status. For the operating system, NullIf turns "unspecified" into null,
            // which then matches servers whose system is missing. Results list active servers
            // first (true sorts before false when descending), then order by name.
            var servers = (
                from s in info2
                where (
                    EnvironmentId == null ||
                        (EnvironmentId != -1 ?
                            s.Item2.Any(e => e.Environment_Id == EnvironmentId) :
                            s.Item2.Count == 0)
                    ) &&
                    (ServerRoleId == null ||
                        (ServerRoleId != -1 ?
                            s.Item3.Any(r => r.ServerRole_Id == ServerRoleId) :
                            s.Item3.Count == 0)
                    ) &&
                    !(Status != null &&
                        (Status == "Inactive" && (bool)s.Item1.Active_Indicator ||
                            Status != "Inactive" &&
                            (Status != s.Item1.ServerStatus_Code || !(bool)s.Item1.Active_Indicator)
                        )
                    ) &&
                    (AgentType == null || (s.Item1.AgentDisplay.Value.Equals(AgentType, StringComparison.OrdinalIgnoreCase))) &&
                    (OperatingSystem == null || (s.Item1.ServerInformation?.OperatingSystem?.ToLower() == AH.NullIf(OperatingSystem, "unspecified")))
                orderby s.Item1.Active_Indicator descending,
                s.Item1.Server_Name
                select s
            );
            
            // The ID "servers" is the table the modal pages read selected ids from; selection is
            // enabled only in bulk-edit mode.
            var serverInfo = new AhTable(
                new AhTableHeaderRow("Server", "Status", "Agent", "Environments", "Roles", new StyledTableHeaderCell()))
            { Class = "servers-list", AllowSelecting = this.BulkEdit, ID = "servers" };

            foreach (var (serverInfoItem, serverEnvironments, serverRoles) in servers)
            {
                // Holds either the agent's description or an error marker for that row.
                object agentArea;
                try
                {
                    // Agent configuration is stored as persisted XML.
                    var agent = Persistence.DeserializeFromPersistedObjectXml<BuildMasterAgent>(serverInfoItem.Agent_Configuration, true);
                    agentArea = agent.GetDescription(serverInfoItem);
                }
                catch (Exception ex)
                {
                    // A configuration that cannot be read only marks its own row, with the
                    // exception message as a tooltip, so the rest of the list still renders.
                    agentArea = new I("Error reading agent") { Title = ex.Message };
                }

                var serverLink = new A(ServerDetailsPage.BuildUrl(serverInfoItem.Server_Id), serverInfoItem.Server_Name) { Class = "ServerIcon" };
                // Either a Docker version or a WSL Docker version adds the HasDocker class to the
                // link.
                if (!string.IsNullOrEmpty(serverInfoItem.ServerInformation.DockerVersion) || !string.IsNullOrEmpty(serverInfoItem.ServerInformation.WslDockerVersion))
                {
                    serverLink.Classes.Add("HasDocker");
                }

                // Inactive servers get the code UNKWN, but their badge still reads "Inactive"
                // because IsActive is false. The delete link needs manage permission and is hidden
                // while infrastructure sync is enabled. DataId carries the server id that row
                // selection reports.
                serverInfo.AddRow(
                    new AhTableRow(
                        new AhTableCell(serverLink,
                            new Div(agentArea) { Visible = canManageServers, Class = "description" }),
                        new Div(new ServerStatus { ServerID = serverInfoItem.Server_Id, Title = serverInfoItem.Server_Name, StatusCode = (bool)serverInfoItem.Active_Indicator ? serverInfoItem.ServerStatus_Code : "UNKWN", IsActive = (bool)serverInfoItem.Active_Indicator }) { Style = "width: 100px;" },
                        serverInfoItem.AgentDisplay?.Value ?? "unknown",
                        new AhTableCell(new InlineButtonContainer(serverEnvironments.Select(e => new EnvironmentButtonLink(e))) { Small = true, Visible = serverEnvironments.Count > 0 }, new I("none") { Visible = serverEnvironments.Count == 0 }),
                        new AhTableCell(new InlineButtonContainer(serverRoles.Select(r => new ServerRoleButtonLink(r))) { Small = true, Visible = serverRoles.Count > 0 }, new I("none") { Visible = serverRoles.Count == 0 }),
                        new ActionButtonContainer(new ModalHyperLink() { Class = "SmallDeleteButton", Href = DeleteServerPage.BuildUrl(serverInfoItem.Server_Id), Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure) && !BuildMasterConfig.InfrastructureSync.Enabled })
                    )
                    { DataId = serverInfoItem.Server_Id.ToString() }
                );
            }
            // The placeholder row spans all six header columns.
            if (serverInfo.Body.Rows.Count == 0)
            {
                serverInfo.AddRow(new AhTableRow(new AhTableCell("There are no servers that match the filter criteria.") { ColumnSpan = 6 }));
            }

            // Filter keys use the same names as the query-string properties, so each dropdown
            // lines up with its argument.
            var filter = new SimpleFilter(serverInfo);
            filter.Add("Status", statusOpt);
            filter.Add("EnvironmentId", envOpt);
            filter.Add("AgentType", typeOpt);
            filter.Add("ServerRoleId", roleOpt);
            filter.Add("OperatingSystem", osOpt);

            this.HeadContent.Add(filter);
            // The advisory box shows only when the list of advisory servers is non-blank. Its
            // count is the number of commas plus one, so "a,b,c" reports 3.
            this.MainContent.Add(
                new SimpleAdministrationBanner(
                    this.Title,
                    new BannerSection("Status:", statusOpt),
                    new BannerSection("Environment:", envOpt),
                    new BannerSection("Server role:", roleOpt),
                    new BannerSection("Agent type:", typeOpt),
                    new BannerSection("Operating System:", osOpt)
                ),
                new ContentContainer(
                    new InfoBox(InfoBoxType.Warning,
                        new H2("Upgrade Advisory for Privobex Agent v49/v50"),
                        new P($"{BuildMasterConfig.Agents.UpgradeAdvisoryServers?.Count(c => c == ',') + 1} of your servers are using a version the Privobex Agent that has a ", new A("https://docs.vendor.example/docs/agent-versions#upgrade-advisory", "critical bug that could yield unencrypted communication") { Target = "_blank" }, ". BuildMaster was unable to automatically repair the agent's configuration file, so an upgrade to Privobex Agent v51 is recommended."),
                        new P("Servers to upgrade: " + BuildMasterConfig.Agents.UpgradeAdvisoryServers)
                    ) { Visible = !String.IsNullOrWhiteSpace(BuildMasterConfig.Agents.UpgradeAdvisoryServers) },
                    new InfrastructureSyncWarningBox(),
                    new TabsAndButtonContainer(
                        new InfrastructureTabs(),
                        new MultiButtonLink(
                            new A(SelectAgentTypePage.BuildUrl(true), "Add Server").ToModalLink(true),
                            new A(BuildUrl(bulkEdit: true), "Bulk Edit") { Visible = !this.BulkEdit},
                            new PostBackButtonLink("Refresh Statuses", () => { BuildMasterServiceMessenger.RunExecuter("Server Checker"); this.Context.Response.Redirect(ListServersPage.BuildUrl()); }) { Class = "" }
                        ) { Visible = canManageServers && !BuildMasterConfig.InfrastructureSync.Enabled }
                    ),
                    new InfoBox(InfoBoxType.Warning,
                        new P("Bulk Edit Mode is currently enabled, which allows you to set status, add roles, and add environments or delete multiple servers by selecting them and using one of the buttons below. "),
                        new ActionButtonContainer(
                            new ButtonLink(BulkDeleteServerPage.BuildUrl(), "Delete selected") { Color = ButtonColor.Red, Solid = true }.ToModalLink(),
                            new ButtonLink(BulkEditServerPage.BuildUrl(), "Edit selected") { Color = ButtonColor.Blue, Solid = true }.ToModalLink(),
                            new ButtonLink(BuildUrl(), "Exit bulk edit") { Solid = false, Color = ButtonColor.Gold }
                        )) { Visible = this.BulkEdit },
                    new BorderBox(serverInfo)
                )
            );

            // On document ready, calls the page script's function with a JSON object whose url is
            // the AJAX address of GetCurrentServerStatuses.
            this.HeadContent.Add(new RenderJQueryDocReadyDelegator(w => { w.Write("inedobm_serveroverview("); JavaScript.WriteJson(w, new { url = Ajax.GetUrl(GetCurrentServerStatuses) }); w.Write(");"); }));
        }

        /// <summary>
        /// Returns every server's id, its badge type as a lowercased name (for example "success"),
        /// and its status text. Servers are mapped as active, so the result depends only on the
        /// status code.
        /// </summary>
        [AjaxMethod, WriteExceptionsAsText]
        private static void GetCurrentServerStatuses(AhHttpContext context)
        {
            // Response is JSON, written straight to the output.
            context.Response.ContentType = "application/json";
            JavaScript.WriteJson(context.Response.Output, DB.Servers_GetServers().Select(s => new { ID = s.Server_Id, Status = ServerStatus.GetBlockType(s.ServerStatus_Code, true).ToString().ToLowerInvariant(), StatusText = Privobex.BuildMaster.Data.Domains.ServerStatus.GetName(s.ServerStatus_Code) }));
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }

        /// <summary>
        /// Turns a posted list of server ids into a sorted, comma-separated list of names, which
        /// the modal pages show to confirm the selection.
        /// </summary>
        [AjaxMethod]
        private static void GetServerNames(AhHttpContext context)
        {
            HashSet<int> serverIds;
            using (var reader = new StreamReader(context.Request.InputStream))
            {
                // The body must hold only integers separated by commas, since int.Parse throws on
                // anything else, including an empty entry. For example, "3,7" becomes the set {3,
                // 7}.
                serverIds = reader.ReadToEnd().Split(',').Select(int.Parse).ToHashSet();
                var names = DB.Servers_GetServers(true)
                    .Where(s => serverIds.Contains(s.Server_Id))
                    .Select(s => s.Server_Name)
                    .Order();
                context.Response.Write(string.Join(", ", names));
            }
        }

        /// <summary>
        /// Adds the page's own stylesheet alongside its other resources.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/infrastructure/servers/listserverspage.cs.css"));
        }

        /// <summary>
        /// Modal that applies one set of environment, role and active-flag changes to every
        /// selected server.
        /// </summary>
        [Privobex.Web.PageFree.ModalPageAttribute(Height = 400)]
        [Privobex.Web.PageFree.PageTitleAttribute("Bulk Edit Server")]
        [Privobex.Web.PageFree.CanonicalUrlAttribute("/administration/environments/servers/bulk-edit")]
        internal sealed class BulkEditServerPage : BuildMasterSimplePage, IPrivilegesValidator
        {
            public static string BuildUrl() => HttpArgumentProvider.BuildUrl<BulkEditServerPage>();

            protected override void CreateChildControls()
            {
                // Filled by the client script with the selected ids, such as "3,7", and read back
                // on save.
                var hdnPackageIds = new AhHiddenInput { ID = "ids" };
                // Reads the selected ids from the parent table "servers", stores them in #ids, and
                // posts them to GetServerNames to show the names. With no selection it stops
                // early, so the message stays "No servers were selected."
                this.HeadContent.Add(new JavascriptBlock("$(function(){var ids = parent.AhTable.GetValues('servers');if (!ids.length) return;var url='" + Ajax.GetUrl(ListServersPage.GetServerNames) + "';$.ajax({url:url,type:'POST',data:ids.toString(),success:function(names){$('#message').text('Apply changes to servers: ' + names);}});$('#ids').val(ids);});"));

                var chkActive = new AhCheckboxInput { LabelText = "Server is active", Checked = true };

                var info = DB.Environments_GetEnvironments();

                // "" means leave environments unchanged, "..." reveals the multi-select, and any
                // other value is one environment id.
                var ddlSingleEnvironment = new Select2
                {
                    Controls = { new Option("Do not change", ""), info.Select(e => new Option(e.Environment_Name, e.Environment_Id.ToString())), new Option("(multiple environments)", "...") },
                };

                var ddlMultipleEnvironments = new Select2(info.Select(e => new Option(e.Environment_Name, e.Environment_Id.ToString())))
                {
                    AllowMultiple = true
                };

                // An empty role selection leaves roles unchanged.
                var ddlRoles = new Select2(
                    DB.ServerRoles_GetServerRoles().Select(r => new Option(r.ServerRole_Name, r.ServerRole_Id.ToString())))
                {
                    AllowMultiple = true,
                    PlaceHolder = "Do not change"
                };

                // All updates share one read-committed transaction and are committed once, after
                // both loops.
                var btnSave = new PostBackButtonLink("Save", async () =>
                {
                    using var db = new DB.Context();
                    await db.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted);

                    // Ids the user may not manage, and ids that no longer match exactly one
                    // server, are skipped.
                    foreach (var id in hdnPackageIds.Value.Split(','))
                    {
                        if (!string.IsNullOrEmpty(id))
                        {
                            var serverId = AH.ParseInt(id);
                            if (WebUserContext.CanPerformTask(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure, serverId: serverId))
                            {
                                var current = await db.Servers_GetServerAsync(serverId);
                                if (current.Servers.Count == 1)
                                {
                                    // The server is saved again under its current name with the
                                    // chosen active flag. For environmentIds, "" gives null (no
                                    // change) and "..." gives the joined multi-select ids, for
                                    // example "2,5", or null when none are picked. Any other value
                                    // passes through as a single id.
                                    await db.Servers_CreateOrUpdateServerAsync(
                                        current.Servers[0].Server_Name,
                                        null,
                                        active_Indicator: chkActive.Checked,
                                        environmentIds: (AH.NullIf(ddlSingleEnvironment.SelectedValue, "") == null) ? null : (AH.NullIf(ddlSingleEnvironment.SelectedValue, "...") == null ? AH.NullIf(string.Join(",", ddlMultipleEnvironments.SelectedValues.Select(int.Parse)), "") : AH.NullIf(ddlSingleEnvironment.SelectedValue, "")),
                                        serverId: serverId);
                                }
                            }
                        }
                    }
                    // Role changes are made only when at least one non-empty role is selected.
                    if (ddlRoles.SelectedValues.Any())
                    {
                        if (!ddlRoles.SelectedValues.All(r => r == ""))
                        {
                            // The permission filter is applied again here for the role updates.
                            var permittedServerIds = hdnPackageIds.Value.Split(',')
                                .Select(id => AH.ParseInt(id))
                                .Where(id => id != null && WebUserContext.CanPerformTask(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure, serverId: id))
                                .Select(id => id.Value)
                                .ToList();

                            // Clears every permitted server's roles first, so the selected servers
                            // end up with exactly the chosen roles.
                            foreach (var serverId in permittedServerIds)
                            {
                                var current = await db.Servers_GetServerAsync(serverId);
                                if (current.Servers.Count == 1)
                                {
                                    await db.Servers_CreateOrUpdateServerAsync(current.Servers[0].Server_Name, null, serverRoleIds: "", serverId: serverId);
                                }
                            }

                            // Each value here is a role id, parsed into the variable serverId.
                            foreach (var id in ddlRoles.SelectedValues)
                            {
                                if (id != "")
                                {
                                    var serverId = AH.ParseInt(id);
                                    if (serverId != null)
                                    {
                                        var role = await db.ServerRoles_GetServerRoleAsync(serverId);
                                        var servers = new List<int>();
                                        // A role's new member list is its current servers plus the
                                        // permitted servers, with duplicates removed. For example,
                                        // members 1 and 4 plus selected 4 and 9 give "1,4,9".
                                        servers.AddRange(db.Servers_SearchServers(serverRoleId: role.ServerRole_Id).Servers.Select(s => s.Server_Id));
                                        servers.AddRange(permittedServerIds);
                                        var s = servers.ToArray();
                                        await db.ServerRoles_CreateOrUpdateServerRoleAsync(role.ServerRole_Name, AH.NullIf(string.Join(",", s.Distinct()), ""), serverId: serverId);
                                    }
                                }
                            }
                        }
                    }
                    
                    await db.CommitTransactionAsync();
                    this.CloseModalWindow(true);
                });

                // The multi-environment picker is shown only while the single dropdown holds
                // "...".
                var hdnMultipleEnvironments = new Hideable(new Div(ddlMultipleEnvironments));
                hdnMultipleEnvironments.Add(Hideable.ShowIf(ddlSingleEnvironment, "..."));

                this.MainContent.Add(
                    hdnPackageIds,
                    new InfoBox(InfoBoxType.Information,
                        new P("No servers were selected.") { ID = "message" }
                    ),
                    new SlimFormField("Environment:", ddlSingleEnvironment, hdnMultipleEnvironments),
                    new SlimFormField("Roles:", ddlRoles),
                    new SlimFormField("Active:", chkActive) { HelpText = "A server that is marked as inactive will not be initialized during an execution and will not be automatically updated by BuildMaster." },
                    new ActionButtonContainer(
                        btnSave,
                        new CloseModalButtonLink()
                    )
                );
            }

            void IPrivilegesValidator.ValidatePrivileges()
            {
            }
        }

        /// <summary>
        /// Modal that deletes every selected server the user is allowed to manage.
        /// </summary>
        [Privobex.Web.PageFree.ModalPageAttribute(Height = 300)]
        [Privobex.Web.PageFree.PageTitleAttribute("Bulk Delete Server")]
        [Privobex.Web.PageFree.CanonicalUrlAttribute("/administration/environments/servers/bulk-delete")]
        internal sealed class BulkDeleteServerPage : BuildMasterSimplePage, IPrivilegesValidator
        {
            public static string BuildUrl() => HttpArgumentProvider.BuildUrl<BulkDeleteServerPage>();

            protected override void CreateChildControls()
            {
                var hdnPackageIds = new AhHiddenInput { ID = "ids" };
                // Uses the same id handoff as the edit modal, but with a delete confirmation
                // message.
                this.HeadContent.Add(new JavascriptBlock("$(function(){var ids = parent.AhTable.GetValues('servers');if (!ids.length) return;var url='" + Ajax.GetUrl(ListServersPage.GetServerNames) + "';$.ajax({url:url,type:'POST',data:ids.toString(),success:function(names){$('#message').text('Are you sure you want to delete servers: ' + names);}});$('#ids').val(ids);});"));

                var btnSave = new PostBackButtonLink("Delete Servers", async () =>
                {
                    // Empty entries and servers the user cannot manage are skipped; every other id
                    // is deleted with its own call.
                    foreach (var id in hdnPackageIds.Value.Split(','))
                    {
                        if (!string.IsNullOrEmpty(id))
                        {
                            var serverId = AH.ParseInt(id);
                            if (WebUserContext.CanPerformTask(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure, serverId: serverId))
                            {
                                await DB.Servers_DeleteServerAsync(serverId);
                            }
                        }
                    }
                    this.CloseModalWindow(true);
                });

                this.MainContent.Add(
                    hdnPackageIds,
                    InfoBox.Error(
                        new P("No servers were selected.") { ID = "message" },
                        new P("This cannot be undone.")
                    ),
                    new ActionButtonContainer(
                        btnSave,
                        new CloseModalButtonLink()
                    )
                );
            }

            void IPrivilegesValidator.ValidatePrivileges()
            {
            }
        }
    }
}
