/*
 * Tests the web application's handlers by fetching their URLs through clients from TestHost,
 * mostly one that passes the licence check. CreateApplicationWithChangeScripts sets up an
 * application with a Main pipeline, releases 1.0.0 and 1.1.0 and one change script in each, and
 * Entries lists a downloaded zip's entry names in sorted order so the assertions don't depend on
 * the order inside the zip. Other tests cover script icons, files uploaded as raft items, the page
 * shown while a database import runs, the health endpoint and a raft that does not exist. The
 * database and configuration are shared with the rest of the WebApplication collection, so each
 * test uses its own application names.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Handlers;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.ChangeScripts;
using Privobex.BuildMaster.Web.WebApplication.Pages.Scripts;
using Privobex.BuildMaster.Web.WebApplication.SimpleHandlers;
using Privobex.Extensibility.RaftRepositories;
using Xunit;
using ApplicationId = Privobex.BuildMaster.ApplicationId;

namespace BuildMaster.WebApplication.Tests
{
    /// <summary>The web application's handlers, called as the pages and controls that link to them call them.</summary>
    [Collection("WebApplication")]
    public sealed class HandlerTests(TestHost host)
    {
        /// <summary>An application with a change script in each of its releases 1.0.0 and 1.1.0.</summary>
        private static ApplicationId CreateApplicationWithChangeScripts(string name)
        {
            // The new application's ID comes from the value the create call returns; the cache is
            // invalidated next so the pages and handlers look the application up afresh.
            var app = new ApplicationId(new DB.Context().Applications_CreateApplication(name, "MajorMinor", "Sequential").Value);
            ApplicationCache.Invalidate();
            // A pipeline named Main with no stages is written before the releases, both of which
            // name Main as their pipeline.
            RaftItems.WriteItem(RaftItemType.Pipeline, app, "Main", "{\"Stages\":[]}");
            DB.Releases_CreateOrUpdateRelease(app, "1.0.0", "Main", null);
            DB.Releases_CreateOrUpdateRelease(app, "1.1.0", "Main", null);
            // The first script's name has no extension and the second already ends in .sql; the
            // downloads below list 01 create.sql and 02 alter.sql, so .sql is added only where it
            // is missing.
            DB.DatabaseChangeScripts_CreateOrUpdateChangeScript(app.Id, "1.0.0", "01 create", "CREATE TABLE t (id INT);", true, null, null);
            DB.DatabaseChangeScripts_CreateOrUpdateChangeScript(app.Id, "1.1.0", "02 alter.sql", "ALTER TABLE t ADD x INT;", true, null, null);
            return app;
        }

        /// <summary>
        /// FullName includes the folder part, e.g. 1.0.0/01 create.sql; sorting lets the expected
        /// arrays be written in release order.
        /// </summary>
        private static string[] Entries(byte[] zip) => new ZipArchive(new MemoryStream(zip)).Entries.Select(e => e.FullName).Order().ToArray();

        [Fact]
        public async Task TheOverviewsDownloadAllLinkZipsEachApplicationsChangeScriptsByRelease()
        {
            var one = CreateApplicationWithChangeScripts("Handler Scripts One");
            var two = CreateApplicationWithChangeScripts("Handler Scripts Two");
            using var client = host.CreateBehindLicenceCheckClient();

            var overview = await client.GetStringAsync(ChangeScriptsOverviewPage.BuildUrl(one.Id));
            var zip = await client.GetByteArrayAsync(DownloadChangeScriptsHandler.BuildUrl(one.Id));
            var other = await client.GetByteArrayAsync(DownloadChangeScriptsHandler.BuildUrl(two.Id));
            // 99999 is taken as an ID no test has made; the response still has a body, read below
            // for the error text.
            var unknown = await client.GetAsync(DownloadChangeScriptsHandler.BuildUrl(99999));

            Assert.Contains(DownloadChangeScriptsHandler.BuildUrl(one.Id), overview);
            // the sorting script of its table comes with it
            Assert.True((await client.GetAsync("/Resources/jQuery/stupidtable.js")).IsSuccessStatusCode);
            Assert.Equal(["1.0.0/01 create.sql", "1.1.0/02 alter.sql"], Entries(zip));
            // The second application has the same two scripts, so a count of two shows its
            // download holds only its own scripts and none of the first application's.
            Assert.Equal(2, Entries(other).Length);
            Assert.Contains("Invalid application ID.", await unknown.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task TheDeploymentToolsDownloadExportsTheChangeScriptsNumberedByRelease()
        {
            var app = CreateApplicationWithChangeScripts("Handler Scripts Export");
            using var client = host.CreateBehindLicenceCheckClient();

            // The postback answers with a redirect rather than the file; its Location is fetched
            // separately and must be the export handler's URL for this application.
            var download = await TestHost.PostBackAsync(client, DownloadChangeScriptPackagePage.BuildUrl(app.Id), "Download");
            var export = await client.GetAsync(download.Headers.Location);

            Assert.Equal(ExportChangeScriptsHandler.BuildUrl(app.Id), download.Headers.Location.OriginalString);
            Assert.Equal("Handler Scripts Export-ChangeScripts.zip", export.Content.Headers.ContentDisposition.FileName.Trim('"'));
            // The export puts a four-digit sequence number before each release folder, e.g. 0001.
            // 1.0.0/01 create.sql, so the scripts keep their order across releases.
            Assert.Equal(["0001. 1.0.0/01 create.sql", "0002. 1.1.0/02 alter.sql"], Entries(await export.Content.ReadAsByteArrayAsync()));
        }

        [Fact]
        public async Task AScriptIconIsThePictureOfItsLanguageOrOfAPlainFile()
        {
            using var client = host.CreateBehindLicenceCheckClient();

            var otter = await client.GetAsync(ScriptIconHandler.BuildUrl(".otter"));
            // An unknown extension is not an error: the handler answers 200 with the plain-file
            // picture.
            var unknown = await client.GetAsync(ScriptIconHandler.BuildUrl(".nope"));

            Assert.Equal("image/svg+xml", otter.Content.Headers.ContentType.MediaType);
            Assert.Equal("otterscript.svg", otter.Content.Headers.ContentDisposition.FileName);
            Assert.Equal(HttpStatusCode.OK, unknown.StatusCode);
            Assert.Equal("asset-file.svg", unknown.Content.Headers.ContentDisposition.FileName);
        }

        [Fact]
        public async Task TheUploadPagesFilesAreStoredAsItemsOfTheApplicationOrAsGlobalOnes()
        {
            var app = new ApplicationId(new DB.Context().Applications_CreateApplication("Handler Upload", "MajorMinor", "Sequential").Value);
            ApplicationCache.Invalidate();
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync(UploadScriptsPage.BuildUrl("sub", RaftId.DefaultRaftId, app.Id));
            var library = await client.GetAsync("/Resources/Scripts/fine-uploader/fine-uploader.js");
            // The handler takes its target from the query: Path is the folder, RaftId the raft,
            // ApplicationId the owning application and qqfilename the file name, so one.txt is
            // stored as sub/one.txt.
            var first = await client.PostAsync($"/handlers/fine-uploader?Path=sub&RaftId=1&ApplicationId={app.Id}&qqfilename=one.txt", new StringContent("one"));
            // Without ApplicationId the file is stored as a global item, which the assertions read
            // back with default(ApplicationId).
            await client.PostAsync("/handlers/fine-uploader?Path=&RaftId=1&qqfilename=handler-global.txt", new StringContent("two"));
            // No qqfilename, so there is no name for the item and the handler answers 400.
            var unnamed = await client.PostAsync($"/handlers/fine-uploader?RaftId=1&ApplicationId={app.Id}", new StringContent("three"));

            Assert.Contains("FineUploaderControl.Init({\"endpoint\":\"/handlers/fine-uploader\"", page);
            Assert.Equal(HttpStatusCode.OK, library.StatusCode);
            Assert.Equal("{\"success\":true}", await first.Content.ReadAsStringAsync());
            Assert.Equal("one", RaftItems.GetItem(RaftItemType.BinaryFile, app, "sub/one.txt").Item.ReadAllText());
            Assert.Equal("two", RaftItems.GetItem(RaftItemType.BinaryFile, default(ApplicationId), "handler-global.txt").Item.ReadAllText());
            Assert.Equal(HttpStatusCode.BadRequest, unnamed.StatusCode);
        }

        [Fact]
        public async Task WhileAnImportRunsAPageShowsItsLog()
        {
            using var client = host.CreateClient();
            // CheckConnection in the finally block runs after DatabaseMan.Unincluse even when the
            // loop or the fetch throws, because the rest of the collection shares this database.
            DatabaseMan.Unincluse();
            string page;
            try
            {
                // The export file does not exist, so the import fails; the loop polls the log
                // every 50 ms and the page is fetched only once the failure is in it.
                DatabaseImporter.BeginImport(Path.Combine(host.Database.DataDirectory, "missing.ahdbexp"), false);
                while (!DatabaseImporter.GetLog().Contains("Import failed"))
                    await Task.Delay(50);
                page = await client.GetStringAsync("/");
            }
            finally
            {
                DatabaseMan.CheckConnection();
            }

            // While the import runs, the page refreshes itself every 5 seconds and shows the file
            // being imported and the log so far.
            Assert.Contains("<meta http-equiv=\"refresh\" content=\"5\">", page);
            Assert.Contains("Importing " + Path.Combine(host.Database.DataDirectory, "missing.ahdbexp"), page);
            Assert.Contains("Import failed: Could not find file", page);
        }

        [Fact]
        public async Task TheHealthEndpointAnswersWithoutSignInOrLicence()
        {
            using var client = host.CreateClient();

            // A client with no sign-in and no licence still gets an answer, reporting
            // licenseStatus Error with a non-empty detail rather than a redirect to licensing.
            var health = Newtonsoft.Json.Linq.JObject.Parse(await client.GetStringAsync("/health"));

            Assert.Equal("BuildMaster", (string)health["applicationName"]);
            Assert.Equal("Error", (string)health["licenseStatus"]);
            Assert.False(string.IsNullOrEmpty((string)health["licenseStatusDetail"]));
        }

        [Fact]
        public async Task ARaftThatDoesNotExistIsNotFound()
        {
            using var client = host.CreateBehindLicenceCheckClient();

            // 4242 is taken as a raft ID that does not exist, which the endpoint answers with 404.
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/rafts/download?RaftId=4242")).StatusCode);
        }
    }
}
