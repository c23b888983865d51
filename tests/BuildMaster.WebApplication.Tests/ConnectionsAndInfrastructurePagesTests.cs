/*
 * Integration tests that drive the web application's pages for environments, credentials, servers,
 * server roles, secure resources, resource monitors, scheduled jobs, Git repositories, variables
 * and rafts over HTTP, then check the returned HTML and the database through DB calls. Each test
 * takes a client from the shared host of the "WebApplication" collection and seeds its data
 * directly through DB methods, calling ApplicationCache.Invalidate after creating an application.
 * Forms are sent either with TestHost.PostBackAsync or with the private FormAsync, which scrapes
 * field names, the button's event target and the CSRF token from the page before posting. The Git
 * tests build a local bare repository with MakeRemote through the git command line. Several
 * database assertions filter lists by the names a test created, so rows other tests leave in the
 * same database do not affect them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using ApplicationId = Privobex.BuildMaster.ApplicationId;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Credentials;
using Privobex.BuildMaster.Web.WebApplication.Pages.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Environments;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers.Editing;
using Privobex.BuildMaster.Web.WebApplication.Pages.ResourceMonitors;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ServerRoles;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Variables;
using Privobex.BuildMaster.Web.WebApplication.Pages.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Pages.Variables;
using Privobex.Extensibility.Git;
using Privobex.Extensions.Credentials;
using Privobex.Extensions.Git;
using Xunit;

namespace BuildMaster.WebApplication.Tests
{
    /// <summary>The pages of connections, credentials and infrastructure, behind the licence check.</summary>
    [Collection("WebApplication")]
    public sealed class ConnectionsAndInfrastructurePagesTests(TestHost host)
    {
        [Fact]
        public async Task EnvironmentsAreCreatedListedAndADuplicateNameIsRefused()
        {
            using var client = host.CreateBehindLicenceCheckClient();

            // Two distinct names are saved first; the third differs from "Staging" only in case
            // and a trailing space, and the test expects the page to answer with its uniqueness
            // message instead of saving.
            await TestHost.PostBackAsync(client, CreateOrEditEnvironmentPage.BuildUrl(), "Save Environment", "Staging");
            await TestHost.PostBackAsync(client, CreateOrEditEnvironmentPage.BuildUrl(), "Save Environment", "Production");
            var duplicate = await (await TestHost.PostBackAsync(client, CreateOrEditEnvironmentPage.BuildUrl(), "Save Environment", "staging ")).Content.ReadAsStringAsync();

            Assert.Contains("Environments must have a unique name", duplicate);
            var list = await client.GetStringAsync(ListEnvironmentsPage.BuildUrl());
            Assert.Contains("Staging", list);
            Assert.Contains("Production", list);
            // Assert.Single with an ordinal case-insensitive match fails if the refused post had
            // stored a second "staging" that differs only in case.
            Assert.Single(DB.Environments_GetEnvironments(), e => e.Environment_Name.Equals("staging", System.StringComparison.OrdinalIgnoreCase));
        }

        [Fact]
        public async Task CredentialsAreCreatedAndListedAndANameIsRequired()
        {
            using var client = host.CreateBehindLicenceCheckClient();
            // One create URL for a global username/password credential is reused for all three
            // posts.
            var create = EditSecureCredentialsPage.BuildUrl(typeof(UsernamePasswordCredentials), ApplicationId.Global);

            await TestHost.PostBackAsync(client, create, "Save Credential", "deployer", "secret1", "Deployer");
            await TestHost.PostBackAsync(client, create, "Save Credential", "reader", "secret2", "Reader");
            // The last value is the name the list later shows, and here it is left empty.
            var unnamed = await TestHost.PostBackAsync(client, create, "Save Credential", "nobody", "secret3", "");

            // The test treats any status other than a redirect as the page staying put with an
            // error, i.e. as refusal.
            Assert.NotEqual(HttpStatusCode.Redirect, unnamed.StatusCode);
            var list = await client.GetStringAsync(ListSecureCredentialsPage.BuildUrl(ApplicationId.Global));
            Assert.Contains("Deployer", list);
            Assert.Contains("Reader", list);
            // The filter keeps the two names under test plus the empty name, so a stored unnamed
            // credential would turn the sequence into ["", "Deployer", "Reader"] and fail; names
            // from other tests are dropped.
            Assert.Equal(["Deployer", "Reader"], DB.Credentials_GetCredentials().Select(c => c.Credential_Name).Where(n => n is "Deployer" or "Reader" or "").Order());
        }

        [Fact]
        public async Task ACredentialSavedWithItsPasswordBoxEmptyKeepsItsPassword()
        {
            using var client = host.CreateBehindLicenceCheckClient();
            // The credential is stored directly with password "secret1"; .Value is the new
            // credential id used in the edit URLs below.
            var id = DB.Credentials_CreateOrUpdateCredential("Keeper", null, null, null, Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(new UsernamePasswordCredentials { UserName = "keeper", Password = Privobex.AH.CreateSecureString("secret1") })).Value;
            // A local function rather than a value, so each call reads the stored credential
            // afresh by name after each post.
            string password() => Privobex.AH.Unprotect(((UsernamePasswordCredentials)Privobex.Extensibility.Credentials.SecureCredentials.Create("Keeper", null)).Password);

            // The user name changes but the password box is posted empty; the stored password must
            // remain "secret1".
            await TestHost.PostBackAsync(client, EditSecureCredentialsPage.BuildUrl(id), "Save Credential", "keeper2", "", "Keeper");
            Assert.Equal("secret1", password());
            // A non-empty password box does replace the stored password.
            await TestHost.PostBackAsync(client, EditSecureCredentialsPage.BuildUrl(id), "Save Credential", "keeper2", "secret2", "Keeper");
            Assert.Equal("secret2", password());
        }

        [Fact]
        public async Task ServersAreCreatedWithTheirAgentTypeAndADuplicateNameIsRefused()
        {
            using var client = host.CreateBehindLicenceCheckClient();

            // FormAsync fills the page's fields in document order, here a name and then "local".
            await FormAsync(client, CreateOrEditServerPage.BuildUrl(), "Save Server", "web1", "local");
            await FormAsync(client, CreateOrEditServerPage.BuildUrl(), "Save Server", "web2", "local");
            // "WEB1" differs from "web1" only in case.
            var duplicate = await (await FormAsync(client, CreateOrEditServerPage.BuildUrl(), "Save Server", "WEB1", "local")).Content.ReadAsStringAsync();

            Assert.Contains("Servers must have a unique name.", duplicate);
            // StartsWith is case-insensitive, so a stored "WEB1" would appear in the sequence and
            // break the equality with exactly ["web1", "web2"].
            Assert.Equal(["web1", "web2"], DB.Servers_GetServers().Select(s => s.Server_Name).Where(n => n.StartsWith("web", StringComparison.OrdinalIgnoreCase)).Order());
            var list = await client.GetStringAsync(ListServersPage.BuildUrl());
            Assert.Contains("web2", list);
            // The list shows the agent type as "Local", capitalised, rather than the posted
            // "local".
            Assert.Contains("Local", list);
        }

        [Fact]
        public async Task ServersGetEnvironmentsFromTheirPageAndFromBulkEdit()
        {
            // The environment id is kept as a string because it is posted as a form value and
            // compared with option values and ids turned to strings.
            string env = DB.Environments_CreateOrUpdateEnvironment("Select Env", null, null, null, null).Value.ToString();
            using var client = host.CreateBehindLicenceCheckClient();

            // The new-server page is filled with a name and the environment id for its fields in
            // order.
            await FormAsync(client, EditLocalAgentPage.BuildUrl(false), "Save", "env-page", env);
            // Single by name both finds the new server's id and proves exactly one server was
            // created with that name.
            int onPage = DB.Servers_GetServers().Single(s => s.Server_Name == "env-page").Server_Id;
            // The second server is created directly in the database and gets its environment only
            // through the bulk edit.
            int bulk = DB.Servers_CreateOrUpdateServer("env-bulk", Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(new Privobex.BuildMaster.Extensibility.Agents.Local.LocalAgent())).Value;
            await BulkEditAsync(client, bulk, env);

            Assert.Equal(env, DB.Servers_GetServer(onPage).Environments_Extended.Single().Environment_Id.ToString());
            Assert.Equal(env, DB.Servers_GetServer(bulk).Environments_Extended.Single().Environment_Id.ToString());
            // Reloading the first server's edit page must render the saved environment as the
            // selected option.
            Assert.Matches($"<option [^>]*value=\"{env}\" selected", await client.GetStringAsync(EditLocalAgentPage.BuildUrl(onPage)));
        }

        [Fact]
        public async Task BulkEditingRolesTakesTheServersOutOfTheirOldRolesWithoutDeletingThem()
        {
            string agent = Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(new Privobex.BuildMaster.Extensibility.Agents.Local.LocalAgent());
            int a = DB.Servers_CreateOrUpdateServer("bulk-roles-a", agent).Value, b = DB.Servers_CreateOrUpdateServer("bulk-roles-b", agent).Value;
            // Setup: server a is in both roles "bulk-web" and "bulk-db", server b only in
            // "bulk-web".
            int web = DB.ServerRoles_CreateOrUpdateServerRole("bulk-web", $"{a},{b}", null).Value, db = DB.ServerRoles_CreateOrUpdateServerRole("bulk-db", a.ToString(), null).Value;
            using var client = host.CreateBehindLicenceCheckClient();
            // Joins a server's role ids in ascending order, e.g. "4,9", or "" when it has none.
            string Roles(int server) => string.Join(",", DB.Servers_GetServer(server).ServerRoles_Extended.Select(r => r.ServerRole_Id).Order());

            // The first two fields are left out of the post and the third gets the db role id, so
            // a is expected to keep only that role.
            var saved = await BulkEditAsync(client, a, null, null, db.ToString());
            Assert.NotEqual(HttpStatusCode.InternalServerError, saved.StatusCode);
            // Server a has left "bulk-web"…
            Assert.Equal(db.ToString(), Roles(a));
            // …yet server b is still in "bulk-web", so the role was not deleted along with a's
            // membership.
            Assert.Equal(web.ToString(), Roles(b));

            // With no values only the ids field, event target and token are posted; b's roles must
            // come out unchanged.
            await BulkEditAsync(client, b);
            Assert.Equal(web.ToString(), Roles(b));
        }

        [Fact]
        public async Task AServersRolesEmptiedOnTheirPageAreSavedEmpty()
        {
            int server = DB.Servers_CreateOrUpdateServer("roles-emptied", Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(new Privobex.BuildMaster.Extensibility.Agents.Local.LocalAgent())).Value;
            // The role holds only this server, so the precondition below sees exactly one role.
            DB.ServerRoles_CreateOrUpdateServerRole("Emptied Role", server.ToString(), null);
            using var client = host.CreateBehindLicenceCheckClient();
            Assert.Single(DB.Servers_GetServer(server).ServerRoles_Extended);

            // No values are given, so no role field is posted, and the page must save the server
            // with no roles at all.
            await FormAsync(client, AssignServerRolesPage.BuildUrl(server), "Assign Server Roles");

            Assert.Empty(DB.Servers_GetServer(server).ServerRoles_Extended);
        }

        /// <summary>The server roles list leaves out a role in an environment whose infrastructure the user may not view.</summary>
        [Fact]
        public async Task TheServerRolesListLeavesOutARoleInAnEnvironmentWhereViewingIsDenied()
        {
            int environment = DB.Environments_CreateOrUpdateEnvironment("Roles Hidden Env", null, null, null, null).Value;
            // The server sits in the environment, and the role below is tied to that environment
            // only through this server.
            int server = DB.Servers_CreateOrUpdateServer("roles-hidden", Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(new Privobex.BuildMaster.Extensibility.Agents.Local.LocalAgent()), environmentIds: environment.ToString()).Value;
            DB.ServerRoles_CreateOrUpdateServerRole("hidden-role", server.ToString(), null);
            using var client = host.CreateBehindLicenceCheckClient();

            var shown = await client.GetStringAsync(ListServerRolesPage.BuildUrl());
            // The same list is fetched again through ScriptPagesTests.DeniedToAdministratorsAsync,
            // given the view-infrastructure task and this environment with no application.
            var denied = await ScriptPagesTests.DeniedToAdministratorsAsync(Privobex.Security.BuildMasterSecuredTask.Infrastructure_ViewInfrastructure, null, environment, () => client.GetStringAsync(ListServerRolesPage.BuildUrl()));

            Assert.Contains("hidden-role", shown);
            Assert.DoesNotContain("hidden-role", denied);
        }

        [Fact]
        public async Task AServerIsTakenOutOfItsEnvironmentsOnItsEditPage()
        {
            string integration = DB.Environments_CreateOrUpdateEnvironment("Taken Out Integration", null, null, null, null).Value.ToString();
            string production = DB.Environments_CreateOrUpdateEnvironment("Taken Out Production", null, null, null, null).Value.ToString();
            // The server starts in both environments.
            int server = DB.Servers_CreateOrUpdateServer("env-taken-out", Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(new Privobex.BuildMaster.Extensibility.Agents.Local.LocalAgent()), environmentIds: $"{integration},{production}").Value;
            using var client = host.CreateBehindLicenceCheckClient();
            // Joins the server's environment ids in the order they are returned, "" when there are
            // none.
            string Environments() => string.Join(",", DB.Servers_GetServer(server).Environments_Extended.Select(e => e.Environment_Id));

            // The third field, the environment select, is posted with production only, so
            // integration must be dropped.
            await FormAsync(client, EditLocalAgentPage.BuildUrl(server), "Save", "env-taken-out", "...", production);
            Assert.Equal(production, Environments());
            // With two values the environment select is not posted at all, which must leave the
            // server in no environment.
            await FormAsync(client, EditLocalAgentPage.BuildUrl(server), "Save", "env-taken-out", "...");
            Assert.Equal("", Environments());
            // The server is put back into integration directly through the database before the
            // next save.
            DB.Servers_CreateOrUpdateServer(null, null, environmentIds: integration, serverId: server);
            // Again the environment select is not posted, and the server must again end up in no
            // environment.
            await FormAsync(client, EditLocalAgentPage.BuildUrl(server), "Save", "env-taken-out", "");
            Assert.Equal("", Environments());
        }

        [Fact]
        public async Task ServerRolesAssignedTogetherAreEachCheckedByName()
        {
            string environment = DB.Environments_CreateOrUpdateEnvironment("Roles Kept Env", null, null, null, null).Value.ToString();
            int server = DB.Servers_CreateOrUpdateServer("roles-checked", Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(new Privobex.BuildMaster.Extensibility.Agents.Local.LocalAgent()), environmentIds: environment).Value;
            using var client = host.CreateBehindLicenceCheckClient();
            string Roles() => string.Join(",", DB.Servers_GetServer(server).ServerRoles_Extended.Select(r => r.ServerRole_Name).Order());

            // One value with two lines posts two role names for the same field; "bad/role?" breaks
            // the naming rule.
            var refused = await (await FormAsync(client, AssignServerRolesPage.BuildUrl(server), "Assign Server Roles", "checked-db\nbad/role?")).Content.ReadAsStringAsync();
            Assert.Contains("A server role name can contain only", refused);
            // Neither name is created, so the valid "checked-db" is refused together with the
            // invalid one.
            Assert.DoesNotContain(DB.ServerRoles_GetServerRoles(), r => r.ServerRole_Name is "checked-db" or "bad/role?");
            // Both names are valid this time and are assigned in one post.
            await FormAsync(client, AssignServerRolesPage.BuildUrl(server), "Assign Server Roles", "checked-db\nchecked-web");

            Assert.Equal("checked-db,checked-web", Roles());
            // Assigning roles must not change the server's single environment.
            Assert.Equal(environment, DB.Servers_GetServer(server).Environments_Extended.Single().Environment_Id.ToString());
        }

        [Fact]
        public async Task EnvironmentsAreResequencedAndReparentedOnTheirPage()
        {
            int first = DB.Environments_CreateOrUpdateEnvironment("Reseq First", null, null, null, null).Value;
            int second = DB.Environments_CreateOrUpdateEnvironment("Reseq Second", null, null, null, null).Value;
            using var client = host.CreateBehindLicenceCheckClient();

            Assert.Contains("resequence-environments", await client.GetStringAsync(ResequenceEnvironmentsPage.BuildUrl()));
            // The hidden tree field is posted directly as JSON, with second at the root and first
            // as its child; with ids 5 and 6 it reads
            // [{"id":6,"parentId":null},{"id":5,"parentId":6}]. The doubled braces are literal
            // braces in the interpolated string.
            await FormAsync(client, ResequenceEnvironmentsPage.BuildUrl(), "Save Environments", new Dictionary<string, string> { ["environment-tree-data"] = $"[{{\"id\":{second},\"parentId\":null}},{{\"id\":{first},\"parentId\":{second}}}]" });

            var environments = DB.Environments_GetEnvironments().ToDictionary(e => e.Environment_Id);
            Assert.Equal(second, environments[first].Parent_Environment_Id);
            // Listing second before first in the tree must give second the lower display sequence.
            Assert.True(environments[second].Display_Sequence < environments[first].Display_Sequence);
        }

        [Fact]
        public async Task ANewServerShowsItsStatusAsUnknownOnItsDetailsAndTheirRefresh()
        {
            // A new SSH-agent server has never been checked, so its status is expected to read
            // "Unknown".
            var server = DB.Servers_CreateOrUpdateServer("unchecked-ssh", Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(new Privobex.BuildMaster.Extensibility.Agents.Ssh.SshAgent())).Value;
            using var client = host.CreateBehindLicenceCheckClient();

            var details = await client.GetAsync(ServerDetailsPage.BuildUrl(server));
            var page = await details.Content.ReadAsStringAsync();
            // The page's script URL is taken from its src attribute, so the test follows whatever
            // path the page renders.
            var script = await client.GetStringAsync(Regex.Match(page, "src=\"([^\"]*serverdetailspage.cs.js)\"").Groups[1].Value);
            // The refresh URL is taken from the JSON argument of the page's ServerDetailsPage.Init
            // call.
            var refreshed = await client.GetStringAsync(Regex.Match(page, "ServerDetailsPage.Init\\(\\{\"url\":\"([^\"]+)\"").Groups[1].Value);

            Assert.Equal(HttpStatusCode.OK, details.StatusCode);
            Assert.Contains("Unknown", page);
            Assert.Contains("var ServerDetailsPage", script);
            // The refresh answer must also report "Unknown".
            Assert.Contains("Unknown", refreshed);
        }

        [Fact]
        public async Task TheServersListRefreshesTheStatusesItsMethodAnswers()
        {
            var server = DB.Servers_CreateOrUpdateServer("refreshed-ssh", Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(new Privobex.BuildMaster.Extensibility.Agents.Ssh.SshAgent())).Value;
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync(ListServersPage.BuildUrl());
            // The list's script and status URLs are scraped from the page, as on the details page.
            var script = await client.GetStringAsync(Regex.Match(page, "src=\"([^\"]*inedobm_serveroverview.js)\"").Groups[1].Value);
            var statuses = await client.GetStringAsync(Regex.Match(page, "inedobm_serveroverview\\(\\{\"url\":\"([^\"]+)\"").Groups[1].Value);

            Assert.Contains("function inedobm_serveroverview", script);
            // The status answer must hold this exact JSON entry; for server id 12 that is
            // {"ID":12,"Status":"secondary","StatusText":"Unknown"}.
            Assert.Contains($"{{\"ID\":{server},\"Status\":\"secondary\",\"StatusText\":\"Unknown\"}}", statuses);
        }

        [Fact]
        public async Task ASecureResourceIsDeletedFromItsListOnlyByAUserWhoMayManageTheApplicationsCredentials()
        {
            var app = new DB.Context().Applications_CreateApplication("Resource Delete App", "MajorMinor", "Sequential").Value;
            // The cache is invalidated after each direct application insert so the pages see the
            // new application.
            ApplicationCache.Invalidate();
            var id = DB.SecureResources_CreateOrUpdateSecureResource("deleted-images", null, app, "R", Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(new Privobex.Extensions.SecureResources.ProGetDockerRepository { FeedName = "images", RepositoryName = "web" })).Value;
            var page = typeof(Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources.ListSecureResourcesPage);
            using var client = host.CreateBehindLicenceCheckClient();

            // The private static method is invoked by reflection outside any web request;
            // reflection wraps the exception it throws in a TargetInvocationException.
            var refused = Assert.Throws<System.Reflection.TargetInvocationException>(() => page.GetMethod("DeleteSecureResource", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, [id]));
            // Checked before the HTTP delete, so it records that the refused call left the
            // resource in place.
            var kept = DB.SecureResources_GetSecureResources(null).Any(r => r.SecureResource_Id == id);
            // The same method is then reached through its HTTP route with the licence-check
            // client, which the test expects to succeed.
            await client.PostAsync($"/0x44/BuildMaster.WebApplication/{page.FullName}/DeleteSecureResource?id={id}", null);

            Assert.IsType<UnauthorizedAccessException>(refused.InnerException);
            Assert.True(kept);
            Assert.DoesNotContain(DB.SecureResources_GetSecureResources(null), r => r.SecureResource_Id == id);
        }

        [Fact]
        public async Task AProGetDockerRepositoryWithoutItsCredentialsIsOfferedByItsName()
        {
            var app = new DB.Context().Applications_CreateApplication("Unlinked Docker App", "MajorMinor", "Sequential").Value;
            ApplicationCache.Invalidate();
            DB.SecureResources_CreateOrUpdateSecureResource("unlinked-images", null, app, "R", Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(new Privobex.Extensions.SecureResources.ProGetDockerRepository { FeedName = "images", RepositoryName = "web" }));
            using var client = host.CreateBehindLicenceCheckClient();

            // The scheduled job editor for the application must list the Docker repository
            // resource by its name, although the resource has no credential.
            var response = await client.GetAsync(EditScheduledJobPage.BuildUrl(null, new ApplicationId(app)));

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains(">unlinked-images</option>", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task GitRepositoryMonitorsAreCreatedWithTheirTriggersOptionalFieldsLeftEmpty()
        {
            var app = new DB.Context().Applications_CreateApplication("Monitored App", "MajorMinor", "Sequential").Value;
            ApplicationCache.Invalidate();
            var repository = DB.SecureResources_CreateOrUpdateSecureResource("monitored", null, app, "R", Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(new GenericGitRepository { RepositoryUrl = "/monitored.git" })).Value;
            using var client = host.CreateBehindLicenceCheckClient();
            // The create URL names the monitor type, the application and the repository resource.
            var create = EditResourceMonitorPage.BuildUrl(typeof(Privobex.BuildMaster.Extensibility.ResourceMonitors.GitRepositoryMonitor), new ApplicationId(app), (int?)repository);

            // Null leaves a field out of the post and "checked" ticks a checkbox; the two posts
            // differ only in the pattern "*" against "release-*".
            await FormAsync(client, create, "Save", [], null, "*", null, "", "*", "", "", "", "", "", "checked");
            await FormAsync(client, create, "Save", [], null, "release-*", null, "", "*", "", "", "", "", "", "checked");

            // The application is new, so exactly two monitors means both saves succeeded with
            // their optional fields empty.
            Assert.Equal(2, DB.ResourceMonitors_GetResourceMonitors(app).ResourceMonitors_Extended.Count);
        }

        /// <summary>The properties of a legacy Git monitor, which has no resource, are shown only to a user who may manage the application's monitors.</summary>
        [Fact]
        public async Task ALegacyGitMonitorsPropertiesAreShownOnlyToAUserWhoMayManageItsMonitors()
        {
            var app = new DB.Context().Applications_CreateApplication("Legacy Monitor App", "MajorMinor", "Sequential").Value;
            ApplicationCache.Invalidate();
            var monitor = new Privobex.BuildMaster.Extensibility.ResourceMonitors.GitRepositoryMonitor();
            // LegacyProperties is set through reflection; its value is the text the two page loads
            // are searched for.
            monitor.GetType().GetProperty("LegacyProperties").SetValue(monitor, "Password=legacy-secret");
            // The monitor is created with the application but no resource, which makes it a legacy
            // monitor.
            var id = (await DB.ResourceMonitors_CreateOrUpdateResourceMonitorAsync(Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(monitor), Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(new Privobex.BuildMaster.Extensibility.ResourceMonitors.ResourceMonitorTrigger()), app, null, false, null)).Value;
            using var client = host.CreateBehindLicenceCheckClient();

            var shown = await client.GetStringAsync(EditResourceMonitorPage.BuildUrl(id));
            // The edit page is fetched again with the manage-monitors task denied for this
            // application.
            var denied = await ScriptPagesTests.DeniedToAdministratorsAsync(Privobex.Security.BuildMasterSecuredTask.Monitors_ManageMonitors, app, null, () => client.GetAsync(EditResourceMonitorPage.BuildUrl(id)));

            Assert.Contains("legacy-secret", shown);
            Assert.DoesNotContain("legacy-secret", await denied.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task AScheduledJobWithABadCronExpressionIsRefused()
        {
            using var client = host.CreateBehindLicenceCheckClient();

            // "Custom" selects a custom schedule and "every day at noon" is posted where a cron
            // expression is expected.
            var response = await FormAsync(client, EditScheduledJobPage.BuildUrl(null, null), "Save", [], "Custom", null, null, "every day at noon", "", "Build", "localhost");

            // A 200 rather than a redirect means the page was shown again with its error.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("Illegal characters", await response.Content.ReadAsStringAsync(), StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public async Task AScheduledJobsRunAtTimeFieldHidesForACustomSchedule()
        {
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync(EditScheduledJobPage.BuildUrl(null, null));

            // The directive's name must not leak into the rendered HTML.
            Assert.DoesNotContain("HideableDirective", page);
            // Captures the attributes of the div that wraps the "Run at time:" label.
            var field = Regex.Match(page, "<div ([^>]*)><label[^>]*>Run at time:").Groups[1].Value;
            // The attribute holds HTML-encoded JSON saying the field is hidden while the schedule
            // value is "Custom".
            Assert.Contains("&quot;show&quot;:false,&quot;values&quot;:[&quot;Custom&quot;]", field);
        }

        [Fact]
        public async Task AGitRepositoryIsConnectedClonedAndBrowsedAndAUrlThatDoesNotAnswerIsRefused()
        {
            using var client = host.CreateBehindLicenceCheckClient();
            // The application is inserted by raw SQL, and RETURNING gives its id.
            int app = (int)await host.Database.ScalarAsync("INSERT INTO \"Applications\" (\"Application_Name\") VALUES ('GitApp') RETURNING \"Application_Id\"");
            ApplicationCache.Invalidate();
            // Web temporary files go under the test database's data directory.
            BuildMasterConfig.System.WebTempPath = Path.Combine(host.Database.DataDirectory, "web");
            var remote = MakeRemote(Path.Combine(host.Database.DataDirectory, "pages-git"));
            var create = CreateGenericGitRepositoryPage.BuildUrl(typeof(Privobex.Extensions.Git.GenericGitRepository), app);
            Assert.Contains("Git Repository", await client.GetStringAsync(Privobex.BuildMaster.Web.WebApplication.Pages.Connections.SelectConnectionTypePage.BuildUrl(app)));

            // The path with "-missing" appended does not exist, so connecting must fail and the
            // page must show its error.
            var refused = await (await TestHost.PostBackAsync(client, create, "Save Repository", remote + "-missing", "Missing")).Content.ReadAsStringAsync();
            // Empty strings post blank fields and "checked" ticks the checkboxes in their
            // positions.
            var created = await TestHost.PostBackAsync(client, create, "Save Repository", remote, "Shop", "", "", "", "checked", "", "checked");

            Assert.Contains("Error connecting to repository", refused);
            Assert.Equal(HttpStatusCode.Redirect, created.StatusCode);
            var resource = DB.SecureResources_GetSecureResourceByName("Shop", app, "R");
            // Polls up to 100 times at 100 ms, about ten seconds, for the connection to reach OK;
            // a timeout does not fail here, but the branch checks below would.
            for (int i = 0; i < 100 && GitConnection.FromSecureResourceId(resource.SecureResource_Id).AhCache.ConnectionStatus != GitConnectionStatus.OK; i++)
                await Task.Delay(100);
            var branches = await client.GetStringAsync(ListBranchesPage.BuildUrl(app, "Shop"));
            // MakeRemote made both branches.
            Assert.Contains("develop", branches);
            Assert.Contains("master", branches);
            // "second" is master's latest commit message.
            Assert.Contains("second", await client.GetStringAsync(BranchDetailsPage.BuildUrl(app, "Shop", "master")));
            // The commit list for master must also reach the earlier commit "first".
            Assert.Contains("first", await client.GetStringAsync(BrowseCommitsPage.BuildUrl(app, "Shop", "master", null)));
            // a.txt is in develop's files, since develop branched from master.
            Assert.Contains("a.txt", await client.GetStringAsync(BrowseFilesPage.BuildUrl(app, "develop", "Shop")));
        }

        [Fact]
        public async Task DownloadingAGitFileSendsTheFileAlone()
        {
            var app = new DB.Context().Applications_CreateApplication("Git Download App", "MajorMinor", "Sequential").Value;
            ApplicationCache.Invalidate();
            BuildMasterConfig.System.WebTempPath = Path.Combine(host.Database.DataDirectory, "web");
            // SyncLocal is set so the sync below builds a local clone that GetLocalRepositoryAsync
            // can open.
            var repository = new GenericGitRepository { RepositoryUrl = MakeRemote(Path.Combine(host.Database.DataDirectory, "download-git")), SyncLocal = true };
            var connection = GitConnection.FromSecureResourceId(DB.SecureResources_CreateOrUpdateSecureResource("Download", null, app, "R", Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(repository)).Value);
            await connection.BeginSyncAsync(waitForCompletion: true);
            string blob;
            using (var repo = await connection.GetLocalRepositoryAsync())
                blob = repo.GetTree(new(GitBrowseTargetType.Branch, "master")).Single(t => t.Name == "a.txt").Id;
            using var client = host.CreateBehindLicenceCheckClient();

            // The final true asks for a download rather than the viewer page.
            var response = await client.GetAsync(ViewFilePage.BuildUrl(connection, blob, "a.txt", true));

            Assert.Equal("text/plain", response.Content.Headers.ContentType.MediaType);
            // The body must be exactly master's content of a.txt, with no page markup around it.
            Assert.Equal("one\ntwo\n", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task AGitRepositorysUsernamePasswordCredentialIsEditedOnTheCredentialPage()
        {
            var app = new DB.Context().Applications_CreateApplication("Git Credential App", "MajorMinor", "Sequential").Value;
            ApplicationCache.Invalidate();
            BuildMasterConfig.System.WebTempPath = Path.Combine(host.Database.DataDirectory, "web");
            // The credential holds only a user name and belongs to the application.
            DB.Credentials_CreateOrUpdateCredential("git-login", null, app, null, Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(new UsernamePasswordCredentials { UserName = "tester" }));
            var repository = new GenericGitRepository { RepositoryUrl = MakeRemote(Path.Combine(host.Database.DataDirectory, "credential-git")), SyncLocal = true };
            // The last argument links the resource to that credential by name.
            var id = DB.SecureResources_CreateOrUpdateSecureResource("Credited", null, app, "R", Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(repository), "git-login").Value;
            await GitConnection.FromSecureResourceId(id).BeginSyncAsync(waitForCompletion: true);
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync(GitRepositoryDetailsPage.BuildUrl(id));
            // The edit link's href is HTML-decoded because query separators in it are encoded in
            // the HTML.
            var edit = WebUtility.HtmlDecode(Regex.Match(page, "<a href=\"([^\"]+)\"[^>]*>edit</a>").Groups[1].Value);
            var response = await client.GetAsync(edit);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("tester", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task AConfigurationFileImportedFromGitListsTheRepositorysFilesOnItsDefaultBranch()
        {
            using var client = host.CreateBehindLicenceCheckClient();
            var app = new ApplicationId(new DB.Context().Applications_CreateApplication("Git Config App", "MajorMinor", "Sequential").Value);
            ApplicationCache.Invalidate();
            // ??= keeps a temp path another test already set and sets one only if none is.
            BuildMasterConfig.System.WebTempPath ??= Path.Combine(host.Database.DataDirectory, "web");
            var repository = new GenericGitRepository { RepositoryUrl = MakeRemote(Path.Combine(host.Database.DataDirectory, "config-git")), SyncLocal = true };
            await GitConnection.FromSecureResourceId(DB.SecureResources_CreateOrUpdateSecureResource("ConfigRepo", null, app.Id, "R", Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(repository)).Value).BeginSyncAsync(waitForCompletion: true);

            // The page's URL already has a query string, so the ImportGit step is appended with
            // "&".
            var page = await client.GetStringAsync(Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles.CreateConfigurationFilePage.BuildUrl(app) + "&Step=ImportGit");
            // The second ajax URL on the page is the one the test searches for files, with a.txt
            // as the term.
            var files = await client.GetAsync(Regex.Matches(page, "ajax:\\{url:\"([^\"]+)\"")[1].Groups[1].Value + "?term=a.txt");

            // master is the bare repository's HEAD, so it must be preselected.
            Assert.Matches("<option value=\"master\" selected", page);
            Assert.Equal(HttpStatusCode.OK, files.StatusCode);
            Assert.Contains("\"text\":\"a.txt\"", await files.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task VariablesAreCreatedAndListedAndAnIllegalNameIsRefused()
        {
            using var client = host.CreateBehindLicenceCheckClient();
            // The JSON is interpolated without escaping, so names and values passed here must
            // contain no quotes; the $$ raw string makes {{name}} the interpolation.
            Task<HttpResponseMessage> save(string name, string value) => FormAsync(client, CreateOrEditVariablePage.BuildUrl(), "Save Variable", new Dictionary<string, string> { ["ctlJsonResult"] = $$"""{"name":"{{name}}","value":"{{value}}","sensitive":false,"evaluateVariables":false}""" });

            await save("ReleaseChannel", "stable");
            await save("Replicas", "3");
            // A space and "!" make the name illegal.
            var refused = await (await save("not a name!", "x")).Content.ReadAsStringAsync();

            Assert.Contains("There was an error saving the variable", refused);
            var list = await client.GetStringAsync(SystemVariablesOverviewPage.BuildUrl());
            Assert.Contains("ReleaseChannel", list);
            Assert.Contains("Replicas", list);
            // Checks the database, not just the page, so the refused variable was not stored.
            Assert.DoesNotContain(DB.Variables_GetVariables(), v => v.Variable_Name.StartsWith("not"));
        }

        [Fact]
        public async Task TheJsonEditorReplacesAScopesVariables()
        {
            var app = new DB.Context().Applications_CreateApplication("Json Variables App", "MajorMinor", "Sequential").Value;
            Privobex.BuildMaster.ApplicationCache.Invalidate();
            // A variable named "Old" already exists in the application's scope.
            DB.Variables_CreateOrUpdateVariable("Old", "S", "1"u8.ToArray(), Application_Id: app);
            using var client = host.CreateBehindLicenceCheckClient();

            // The editor posts only Region and Tier.
            await ApplicationPagesTests.PostFormAsync(client, EditJsonVariablesPage.BuildUrl(applicationId: app), "Save", "{\"Region\": {\"value\": \"north\"}, \"Tier\": {\"value\": \"gold\"}}");

            // Old is gone, so the editor replaced the scope's variables rather than merging into
            // them.
            Assert.Equal(["Region", "Tier"], DB.Context.Default.Variables_GetVariablesForScope(null, null, null, null, app).Select(v => v.Variable_Name).Order());
        }

        [Fact]
        public async Task AnApplicationsVariablesListLeavesOutAnotherApplicationsEnvironmentVariables()
        {
            var own = new DB.Context().Applications_CreateApplication("Own Scoped Variables App", "MajorMinor", "Sequential").Value;
            var other = new DB.Context().Applications_CreateApplication("Other Scoped Variables App", "MajorMinor", "Sequential").Value;
            Privobex.BuildMaster.ApplicationCache.Invalidate();
            int environment = DB.Environments_CreateOrUpdateEnvironment("Scoped Variables Env", null, null, null, null).Value;
            // A variable for the environment and no application.
            DB.Variables_CreateOrUpdateVariable("EveryAppsEnvValue", "S", "1"u8.ToArray(), Environment_Id: environment);
            // The same environment's variable but scoped to the other application.
            DB.Variables_CreateOrUpdateVariable("OtherAppsEnvValue", "S", "2"u8.ToArray(), Environment_Id: environment, Application_Id: other);
            using var client = host.CreateBehindLicenceCheckClient();

            // The list is rendered for the own application.
            var list = await client.GetStringAsync(SystemVariablesOverviewPage.BuildUrl(own));

            Assert.Contains("EveryAppsEnvValue", list);
            Assert.DoesNotContain("OtherAppsEnvValue", list);
        }

        [Fact]
        public async Task ServerRolesAndRaftsAreCreatedAndDuplicateNamesRefused()
        {
            using var client = host.CreateBehindLicenceCheckClient();
            var databaseRaft = typeof(Privobex.BuildMaster.Extensibility.RaftRepositories.DatabaseRaftRepository2);

            await TestHost.PostBackAsync(client, EditServerRolePage.BuildUrl(), "Save Server Role", "Web");
            await TestHost.PostBackAsync(client, EditServerRolePage.BuildUrl(), "Save Server Role", "Db");
            // "web" differs from the saved "Web" only in case, and "ops" below differs from "Ops"
            // the same way.
            var role = await (await TestHost.PostBackAsync(client, EditServerRolePage.BuildUrl(), "Save Server Role", "web")).Content.ReadAsStringAsync();
            await TestHost.PostBackAsync(client, EditRaftPage.BuildUrl(databaseRaft), "Save", "Shared");
            await TestHost.PostBackAsync(client, EditRaftPage.BuildUrl(databaseRaft), "Save", "Ops");
            var raft = await (await TestHost.PostBackAsync(client, EditRaftPage.BuildUrl(databaseRaft), "Save", "ops")).Content.ReadAsStringAsync();

            Assert.Contains("Server roles must have a unique name", role);
            Assert.Contains("Another raft with that name exists.", raft);
            // The filter includes "web" so a stored lowercase duplicate would show up and break
            // the equality.
            Assert.Equal(["Db", "Web"], DB.ServerRoles_GetServerRoles().Select(r => r.ServerRole_Name).Where(n => n is "Db" or "Web" or "web").Order());
            Assert.Contains("Ops", await client.GetStringAsync(ListRaftsPage.BuildUrl()));
            // Exactly one raft matches "ops" in any case.
            Assert.Single(DB.Rafts_GetRafts(), r => r.Raft_Name.Equals("ops", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A bare repository with master (two commits) and develop (one more).</summary>
        private static string MakeRemote(string folder)
        {
            // Commits are made in a working folder beside the bare clone.
            var work = Path.Combine(folder, "work");
            Directory.CreateDirectory(work);
            // Runs git in the given folder and fails the test with git's error output if it exits
            // non-zero.
            void git(string dir, string arguments)
            {
                // User name and email are passed on each command so commits succeed without any
                // git configuration on the machine.
                using var p = Process.Start(new ProcessStartInfo("git", "-c user.name=Tester -c user.email=tester@example.invalid " + arguments) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true });
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, p.StandardError.ReadToEnd());
            }
            // -b master names the first branch explicitly.
            git(work, "init -q -b master");
            File.WriteAllText(Path.Combine(work, "a.txt"), "one\n");
            git(work, "add -A");
            git(work, "commit -q -m first");
            File.WriteAllText(Path.Combine(work, "a.txt"), "one\ntwo\n");
            git(work, "commit -q -am second");
            // develop gets one empty commit, "third", so it is one commit ahead of master.
            git(work, "checkout -q -b develop");
            git(work, "commit -q --allow-empty -m third");
            // Going back to master before cloning makes master the bare clone's HEAD.
            git(work, "checkout -q master");
            // Run from the parent folder, so "work" and "remote.git" are relative to it.
            git(folder, "clone -q --bare work remote.git");
            return Path.Combine(folder, "remote.git");
        }

        /// <summary>Loads the page, fills its text, password and checkbox inputs and its selects in order (null leaves one as it is; each line of a value is posted as one of its values) and presses the link with the text <paramref name="button"/>.</summary>
        private static Task<HttpResponseMessage> FormAsync(HttpClient client, string url, string button, params string[] values) => FormAsync(client, url, button, [], values);
        /// <summary>Saves the servers list's bulk edit window for one selected server, whose id the list's script puts in the hidden "ids" field.</summary>
        private static async Task<HttpResponseMessage> BulkEditAsync(HttpClient client, int server, params string[] values) =>
            await FormAsync(client, ListServersPage.BulkEditServerPage.BuildUrl(), "Save", new Dictionary<string, string> { [Regex.Match(await client.GetStringAsync(ListServersPage.BulkEditServerPage.BuildUrl()), "<input type=\"hidden\" [^>]*name=\"([^\"]+)\"[^>]*id=\"ids\"").Groups[1].Value] = server.ToString() }, values);
        /// <summary>
        /// Values fill the scraped fields in order on top of the given dictionary, which is changed
        /// in place and then posted with the event target and token.
        /// </summary>
        private static async Task<HttpResponseMessage> FormAsync(HttpClient client, string url, string button, Dictionary<string, string> fields, params string[] values)
        {
            // The page is loaded first because field names, the button's event target and the CSRF
            // token all come from its HTML.
            var page = await client.GetStringAsync(url);
            // Matches text, password and checkbox inputs written with type as the first attribute,
            // and selects, in document order; Zip stops at the shorter list, so with fields A, B,
            // C and values ("x", null) only A=x is added.
            foreach (var (match, value) in Regex.Matches(page, "<(?:input type=\"(?:text|password|checkbox)\"|select) [^>]*name=\"([^\"]+)\"").Zip(values))
            {
                // A null skips the field entirely, so nothing is posted for it unless the
                // dictionary already holds it.
                if (value != null)
                    fields[match.Groups[1].Value] = value;
            }
            // The event target is the name of the link whose text equals the button text exactly.
            fields["__AhEventTarget"] = Regex.Match(page, "<a [^>]*name=\"([^\"]+)\"[^>]*>" + Regex.Escape(button) + "</a>").Groups[1].Value;
            // A token is copied only if the page has one.
            var token = Regex.Match(page, "name=\"__AhCsrf\" value=\"([^\"]+)\"");
            if (token.Success)
                fields["__AhCsrf"] = token.Groups[1].Value;
            // Each value is split on '\n' into several pairs with the same key, so
            // "checked-db\nchecked-web" posts that field twice.
            return await client.PostAsync(url, new FormUrlEncodedContent(fields.SelectMany(f => f.Value.Split('\n'), (f, value) => KeyValuePair.Create(f.Key, value))));
        }
    }
}
