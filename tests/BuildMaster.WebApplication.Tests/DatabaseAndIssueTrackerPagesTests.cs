/*
 * Tests the pages that create and use extension components: a PostgreSQL database connection, an
 * issue tracker connection with its release mapping and sync, an issue source, the tracker
 * troubleshooting test, a global tracker connection and the issue view page. Tests that look
 * components up first wait for ExtensionsManager to finish initializing, and expect exactly one
 * issue tracker service. The tracker tests write the Tracker JSON under the database's data
 * directory and start a tracker over that file with a fixed user name and password. Forms are
 * posted through ApplicationPagesTests.PostFormAsync with values in field order. Results are read
 * back from the database, the tracker's data file or a rendered page.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Pipelines.Events;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.IssueTracker;
using Privobex.BuildMaster.Web.WebApplication.Pages.Databases;
using Privobex.BuildMaster.Web.WebApplication.Pages.Issues;
using Privobex.Extensibility.DatabaseConnections;
using Privobex.Extensibility.IssueSources;
using Privobex.Extensibility.IssueTrackers;
using Privobex.Serialization;
using Xunit;
using ApplicationId = Privobex.BuildMaster.ApplicationId;

namespace BuildMaster.WebApplication.Tests
{
    /// <summary>
    /// The database connection and the issue tracker of the stand-in extension, on the pages that make and use them, behind
    /// the licence check; the tracker is the issue tracker stand-in of stubs/.
    /// </summary>
    [Collection("WebApplication")]
    public sealed class DatabaseAndIssueTrackerPagesTests(TestHost host)
    {
        /// <summary>
        /// One project, Team/Web, whose only listed version is 1.0; two issues belong to 1.0 and
        /// "Later work" to 2.0. A sync into release 1.0 therefore pulls two issues, and one into
        /// 2.0 pulls only the third. "Fix the login" is the only issue in status Ready, which the
        /// listener below moves.
        /// </summary>
        private const string Tracker = """
            {"projects":[{"namespace":"Team","name":"Web","versions":[{"name":"1.0","closed":false}],"issues":[
              {"id":"WEB-1","title":"Fix the login","status":"Ready","version":"1.0"},
              {"id":"WEB-2","title":"Faster pages","status":"Open","version":"1.0"},
              {"id":"WEB-3","title":"Later work","status":"Open","version":"2.0"}]}]}
            """;

        [Fact]
        public async Task APostgreSqlConnectionIsMadeForAnApplication()
        {
            using var client = host.CreateBehindLicenceCheckClient();
            // The component lookups below read what ExtensionsManager has loaded, so they wait for
            // its initialization.
            await ExtensionsManager.WaitForInitializationAsync();
            var app = await CredentialPagesTests.CreateApplicationAsync("Db Connection App");
            int environment = DB.Environments_CreateOrUpdateEnvironment("Db Connection Env", null, null, null, null).Value;
            int server = DB.Servers_CreateOrUpdateServer("db-connection-local", new Privobex.BuildMaster.Extensibility.Agents.Local.LocalAgent().SerializeToPersistedObjectXml()).Value;
            // The page takes the connection type as its index in the list of DatabaseConnection
            // components, so the index of the one named PostgreSQL is found here; FindIndex gives
            // -1 if there is none.
            var type = ExtensionsManager.GetComponentsByBaseClass<DatabaseConnection>().ToList().FindIndex(c => c.Name == "PostgreSQL");

            // Values go in the form's field order; the name "Orders" and the test database's
            // connection string are what the assertions read back.
            await ApplicationPagesTests.PostFormAsync(client, EditDatabaseProviderPage.BuildUrl(app), "Save", type.ToString(), "Orders", server.ToString(), environment.ToString(), "", "", host.Database.ConnectionString);

            var connection = Assert.Single(DB.DatabaseConnections_GetConnections(app));
            // The stored configuration is persisted XML; deserializing it gives the provider
            // object whose type and connection string are checked.
            var provider = Persistence.DeserializeFromPersistedObjectXml<DatabaseConnection>(connection.DatabaseConnection_Configuration, true);
            Assert.Equal(("Orders", "PostgreSqlDatabaseConnection", host.Database.ConnectionString), (connection.DatabaseConnection_Name, provider.GetType().Name, provider.ConnectionString));
        }

        [Fact]
        public async Task ATrackerIsConnectedItsIssuesArePulledAndAListenerClosesOne()
        {
            var data = Path.Combine(host.Database.DataDirectory, "tracker.json");
            File.WriteAllText(data, Tracker);
            // The tracker serves the data file and accepts the user name and password that the
            // credentials page is given below.
            using var tracker = await StandIn.StartAsync("IssueTrackerStandIn", "--data", data, "--user", "ann", "--password", "pw");
            using var client = host.CreateBehindLicenceCheckClient();
            await ExtensionsManager.WaitForInitializationAsync();
            var app = await CredentialPagesTests.CreateApplicationAsync("Tracked App");
            DB.Releases_CreateOrUpdateRelease(app, "1.0", "Main", null);
            var service = ExtensionsManager.GetIssueTrackerServices().Single();

            // The first page takes the tracker URL and the credentials. Its answer's Location
            // header is the release mapping page, where Team and Web choose the project.
            var credentials = await ApplicationPagesTests.PostFormAsync(client, NewIssueTrackerConnectionPage.EditIssueTrackerCredentialsPage.BuildUrl(service.GetType(), app),
                $"Select {service.ServiceName} {service.ProjectDisplayName} &#187;", tracker.Url, "ann", "pw", "", "");
            await ApplicationPagesTests.PostFormAsync(client, credentials.Headers.Location.OriginalString, "Configure Release Mapping &#187;", "Team", "Web");
            await SyncAsync(client, app);
            // Only the two 1.0 issues arrive, each with its tracker status, compared in title
            // order.
            Assert.Equal(["Faster pages:Open", "Fix the login:Ready"], DB.Issues_GetIssues(app, null).Select(i => i.Title_Text + ":" + i.IssueTracker_IssueStatus_Text).Order());

            // A pipeline whose one listener, on PipelineComplete, moves issues in Ready to Closed
            // with the comment "released".
            var pipeline = new Pipeline { EventListeners = { new TransitionIssuesEventListener { Event = PipelineEvent.PipelineComplete, FromStatus = "Ready", ToStatus = "Closed", Comment = "released" } } };
            // The event is raised directly with a build record that names only the application and
            // release 1.0's id; the second sync then brings the changed status back.
            await pipeline.HandleEventAsync(new Builds_Extended { Application_Id = (int)app, Release_Id = DB.Releases_GetReleaseSlim(app, "1.0").Release_Id }, PipelineEvent.PipelineComplete, null);
            await SyncAsync(client, app);

            Assert.Contains("\"released\"", File.ReadAllText(data));
            var issues = await client.GetStringAsync(ListIssuesPage.BuildUrl(app));
            // [^\n]* keeps the status attribute and the title on one line, so each status must sit
            // in its own issue's row while the order of rows does not matter.
            Assert.Matches("title=\"Closed\"[^\n]*Fix the login", issues);
            Assert.Matches("title=\"Open\"[^\n]*Faster pages", issues);
        }

        [Fact]
        public async Task AnIssueSourceIsSavedWithTheTrackerProjectChosenOnItsPage()
        {
            using var client = host.CreateBehindLicenceCheckClient();
            await ExtensionsManager.WaitForInitializationAsync();
            var app = await CredentialPagesTests.CreateApplicationAsync("Issue Source App");
            // A blank project of the service's own project type is stored as the secure resource
            // that the source page will offer.
            var project = (IssueTrackerProject)System.Activator.CreateInstance(ExtensionsManager.GetIssueTrackerServices().Single().ProjectType);
            DB.SecureResources_CreateOrUpdateSecureResource("Team/Api", null, app, "I", Persistence.SerializeToPersistedObjectXml(project), null, null);
            var type = ExtensionsManager.GetComponentsByBaseClass<IssueSource>().Single().ComponentType;

            // The first field is left empty and the second names the resource.
            await ApplicationPagesTests.PostFormAsync(client, EditIssueSourcePage.BuildUrl(type: type, applicationId: app), "Save Issue Source", "", "Team/Api");

            var source = DB.IssueSources_GetIssueSources(null).Single(s => s.Application_Id == app);
            Assert.Equal("Team/Api", Persistence.DeserializeFromPersistedObjectXml<IssueSource>(source.IssueSource_Configuration, true).ResourceName);
        }

        [Fact]
        public async Task AWrongTrackerAddressFailsTheTroubleshootingTestWithItsReason()
        {
            using var client = host.CreateBehindLicenceCheckClient();
            await ExtensionsManager.WaitForInitializationAsync();
            var app = await CredentialPagesTests.CreateApplicationAsync("Unreachable Tracker App");
            var service = ExtensionsManager.GetIssueTrackerServices().Single();
            var credentials = (IIssueTrackerServiceCredentials)System.Activator.CreateInstance(service.CredentialType);
            (credentials.ServiceUrl, credentials.UserName) = ("http://127.0.0.1:9/", "ann");
            DB.Credentials_CreateOrUpdateCredential("Moved Tracker", null, app, null, Persistence.SerializeToPersistedObjectXml(credentials), false, null);
            var project = (IssueTrackerProject)System.Activator.CreateInstance(service.ProjectType);
            (project.Namespace, project.ProjectName) = ("Team", "Web");
            int resource = DB.SecureResources_CreateOrUpdateSecureResource("Team/Web", null, app, "I", Persistence.SerializeToPersistedObjectXml(project), "Moved Tracker", null).Value;

            var page = await (await ApplicationPagesTests.PostFormAsync(client, TroubleshootIssueTrackerPage.BuildUrl(resource), "Test", "list-versions")).Content.ReadAsStringAsync();

            // The whole message line is matched, so any change to the page's wording of the error
            // fails the test.
            Assert.Contains("[Error] An error occured while ensuring Version from Team/Web: Connection refused (127.0.0.1:9)", page);
        }

        /// <summary>A shared (global) tracker connection pulls its issues into the release of the application that the sync page names.</summary>
        [Fact]
        public async Task ASharedTrackerConnectionSyncsTheReleaseNamedOnTheSyncPage()
        {
            var data = Path.Combine(host.Database.DataDirectory, "shared-tracker.json");
            File.WriteAllText(data, Tracker);
            using var tracker = await StandIn.StartAsync("IssueTrackerStandIn", "--data", data, "--user", "ann", "--password", "pw");
            await ExtensionsManager.WaitForInitializationAsync();
            var app = await CredentialPagesTests.CreateApplicationAsync("Shared Tracker App");
            DB.Releases_CreateOrUpdateRelease(app, "2.0", "Main", null);
            var service = ExtensionsManager.GetIssueTrackerServices().Single();
            var credentials = (IIssueTrackerServiceCredentials)System.Activator.CreateInstance(service.CredentialType);
            (credentials.ServiceUrl, credentials.UserName, credentials.Password) = (tracker.Url, "ann", Privobex.AH.CreateSecureString("pw"));
            int credential = DB.Credentials_CreateOrUpdateCredential("Shared Tracker", null, null, null, Persistence.SerializeToPersistedObjectXml(credentials), false, null).Value;
            var project = (IssueTrackerProject)System.Activator.CreateInstance(service.ProjectType);
            (project.Namespace, project.ProjectName) = ("Team", "Web");
            int resource = DB.SecureResources_CreateOrUpdateSecureResource("Team/Shared", null, null, "I", Persistence.SerializeToPersistedObjectXml(project), "Shared Tracker", null).Value;
            using var client = host.CreateBehindLicenceCheckClient();
            // The credential and the resource have no application, so they are not tied to the
            // application made here; they are deleted in finally whether or not the post succeeds.
            try
            {
                // The resource id, an empty field and the release number 2.0, in field order.
                await ApplicationPagesTests.PostFormAsync(client, PullIssuesPage.BuildUrl(app), "Sync Issues", resource.ToString(), "", "2.0");
            }
            finally
            {
                DB.SecureResources_DeleteSecureResource(resource);
                DB.Credentials_DeleteCredential(credential);
            }

            // Only the issue of version 2.0 is pulled into release 2.0.
            Assert.Equal(["Later work"], DB.Issues_GetIssues(app, null).Select(i => i.Title_Text));
        }

        /// <summary>An issue's description is shown as text: markup in it is encoded, not rendered.</summary>
        [Fact]
        public async Task AnIssuesDescriptionIsShownAsText()
        {
            var app = await CredentialPagesTests.CreateApplicationAsync("Described Issue App");
            DB.Issues_CreateIssue(app, null, null, "Bold description", "<b>x</b>", null);
            int issue = DB.Issues_GetIssues(app, null).Single().Issue_Id;
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync(ViewIssuePage.BuildUrl(app, issue));

            Assert.Contains("&lt;b&gt;x&lt;/b&gt;", page);
            Assert.DoesNotContain("<b>x</b>", page);
        }

        /// <summary>Pulls the issues of the application's tracker project into its active releases on the manual sync page.</summary>
        private static Task<HttpResponseMessage> SyncAsync(HttpClient client, ApplicationId app)
            => ApplicationPagesTests.PostFormAsync(client, PullIssuesPage.BuildUrl(app), "Sync Issues", DB.SecureResources_GetSecureResources(app).Single().SecureResource_Id.ToString(), "checked");
    }
}
