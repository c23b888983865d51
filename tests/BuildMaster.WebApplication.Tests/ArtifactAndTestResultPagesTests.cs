/*
 * Drives the artifact pages and the unit test result pages through HTTP clients from the shared
 * TestHost, then checks the rendered HTML, the database rows and the artifact files on disk. Each
 * test first creates its own application, so builds, artifacts and test rows from one test don't
 * appear in another's pages or queries. Artifacts reach the server only through UploadAsync, which
 * reads the upload page and posts its form back as a browser would. Test results come from
 * RecordTestRunsAsync, which promotes two real builds to get stage target executions and then
 * inserts BuildTestResults rows for them directly.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Data;
using Builds_Extended = Privobex.BuildMaster.Data.Tables.Builds_Extended;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Artifacts;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Serialization;
using Xunit;
using ApplicationId = Privobex.BuildMaster.ApplicationId;

namespace BuildMaster.WebApplication.Tests
{
    /// <summary>The artifact and unit test result pages behind the licence check.</summary>
    [Collection("WebApplication")]
    public sealed class ArtifactAndTestResultPagesTests
    {
        /// <summary>
        /// xUnit injects this as the fixture of the "WebApplication" collection; it supplies the
        /// database, its data directory and the HTTP clients.
        /// </summary>
        private readonly TestHost host;

        public ArtifactAndTestResultPagesTests(TestHost host)
        {
            this.host = host;
            // xUnit builds a new instance for each test, so each test resets the artifact store to
            // a folder under the test database's data directory; every FullPath read later lies
            // inside it.
            BuildMasterConfig.Artifacts.BasePath = Path.Combine(host.Database.DataDirectory, "artifacts");
        }

        private static ApplicationId CreateApplication(string name, ApplicationConfiguration configuration = null)
        {
            // Creates the application with the "MajorMinor" release scheme and the "Sequential"
            // build scheme and wraps the new row's id.
            var app = new ApplicationId(new DB.Context().Applications_CreateApplication(name, "MajorMinor", "Sequential").Value);
            // The configuration is stored as persisted-object XML through a separate edit, and
            // only when one is given; the other editable fields are passed as null.
            if (configuration != null)
                DB.Applications_EditApplication(app.Id, name, null, null, configuration_Xml: Persistence.SerializeToPersistedObjectXml(configuration));
            // The pages look applications up through ApplicationCache, so it is invalidated after
            // both the create and the edit; otherwise a page could work from state that lacks this
            // application or its configuration.
            ApplicationCache.Invalidate();
            return app;
        }

        /// <summary>
        /// Creates an ad hoc build with null for every optional argument and reloads it as a
        /// Builds_Extended row, because the page URL builders need its Build_Id, Build_Number and
        /// Application_Id.
        /// </summary>
        private static async Task<Builds_Extended> CreateBuildAsync(ApplicationId app) => DB.Builds_GetBuildById((await BuildModel.CreateAdHocBuildAsync(app.Id, null, null, null)).BuildId);

        /// <summary>
        /// Builds a zip in memory with one entry per name, each holding the text "content of " plus
        /// that name; for example "bin/app.dll" holds "content of bin/app.dll", so a downloaded
        /// entry can be matched to the archive.
        /// </summary>
        private static byte[] Zip(params string[] entries)
        {
            using var buffer = new MemoryStream();
            // The archive gets its own using block so that disposing it writes the central
            // directory before the bytes are copied; MemoryStream.ToArray still works after the
            // archive has closed the buffer.
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
                foreach (var entry in entries)
                    using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
                        writer.Write("content of " + entry);
            return buffer.ToArray();
        }

        /// <summary>Fills the upload page's name and file and presses Upload Artifact, posting the page's form as a browser does.</summary>
        private static async Task<string> UploadAsync(HttpClient client, int buildId, string name, string fileName, byte[] file)
        {
            // The page is fetched first because the generated field names and the CSRF token exist
            // only in its markup.
            var url = UploadArtifactPage.BuildUrl(buildId);
            var page = await client.GetStringAsync(url);
            // Each Regex.Match takes the first match on the page; if an element isn't found, the
            // field name or value becomes an empty string and the post no longer matches the form.
            var form = new MultipartFormDataContent
            {
                { new StringContent(name), Regex.Match(page, "<input type=\"text\" [^>]*name=\"([^\"]+)\"").Groups[1].Value },
                { new StringContent(Regex.Match(page, "<a [^>]*name=\"([^\"]+)\"[^>]*>Upload Artifact</a>").Groups[1].Value), "__AhEventTarget" },
                { new StringContent(Regex.Match(page, "name=\"__AhCsrf\" value=\"([^\"]+)\"").Groups[1].Value), "__AhCsrf" },
                { new ByteArrayContent(file), Regex.Match(page, "<input [^>]*type=\"file\"[^>]*name=\"([^\"]+)\"").Groups[1].Value, fileName }
            };
            // The response body is returned and its status is not checked, so callers assert on
            // the page's own messages, such as a refused upload.
            return await (await client.PostAsync(url, form)).Content.ReadAsStringAsync();
        }

        /// <summary>
        /// A valid zip is stored and listed, while a text file sent with the same form is refused
        /// with a message and never reaches the build's artifact list.
        /// </summary>
        [Fact]
        public async Task AnUploadedZipIsListedOnTheBuildsArtifactsTabAndAFileThatIsNoZipIsRefused()
        {
            var build = await CreateBuildAsync(CreateApplication("Artifacts Upload"));
            using var client = this.host.CreateBehindLicenceCheckClient();

            await UploadAsync(client, build.Build_Id, "Web", "web.zip", Zip("index.html"));
            var refused = await UploadAsync(client, build.Build_Id, "Notes", "notes.txt", Encoding.UTF8.GetBytes("plain text"));
            var tab = await client.GetStringAsync(ListBuildArtifactsPage.BuildUrl(build));

            Assert.Contains("File is not a zip archive.", refused);
            Assert.Contains(">Web</a>", tab);
            // "Notes" was only used for the refused upload, so its absence shows that nothing was
            // stored for it.
            Assert.DoesNotContain("Notes", tab);
        }

        /// <summary>
        /// An artifact name that is already taken is locked against replacement, and a name that
        /// reaches outside a plain file name, such as "../Web", is refused before any row is
        /// written.
        /// </summary>
        [Fact]
        public async Task UploadsUnderTheNameOfALockedArtifactOrANameThatIsNoFileNameAreRefused()
        {
            var build = await CreateBuildAsync(CreateApplication("Artifacts Locked"));
            using var client = this.host.CreateBehindLicenceCheckClient();

            await UploadAsync(client, build.Build_Id, "Web", "web.zip", Zip("first.txt"));
            var again = await UploadAsync(client, build.Build_Id, "Web", "web.zip", Zip("second.txt"));
            var outside = await UploadAsync(client, build.Build_Id, "../Web", "web.zip", Zip("third.txt"));
            // Opening the stored zip straight from the artifact store proves that the first
            // upload's single entry survived the second attempt.
            using var zip = await (await Artifact.GetArtifactAsync(build.Build_Id, "Web")).OpenZipAsync();

            Assert.Contains("is locked and cannot be replaced", again);
            Assert.Equal("first.txt", Assert.Single(zip.Entries).FullName);
            Assert.Contains("is not a valid artifact name", outside);
            // Checking the database as well as the page message shows that the refused name left
            // no row behind.
            Assert.Null(await DB.Artifacts_GetArtifactByBuildIdAsync(build.Build_Id, "../Web"));
        }

        /// <summary>The system-wide artifact settings are refused to a user who may not configure BuildMaster (the module checks the task before the licence).</summary>
        [Fact]
        public async Task TheSystemArtifactSettingsAreRefusedToAUserWhoMayNotConfigureBuildMaster()
        {
            // Signs in as an administrator so the allowed request carries a real user, not the
            // licence-check client used by the other tests.
            using var client = await this.host.SignInAdministratorAsync();

            var allowed = await client.GetAsync(ConfigureArtifactSettingsPage.BuildUrl());
            // The same GET is repeated through ScriptPagesTests.DeniedToAdministratorsAsync with
            // the Admin_ConfigureBuildMaster task and no application or environment.
            var denied = await ScriptPagesTests.DeniedToAdministratorsAsync(Privobex.Security.BuildMasterSecuredTask.Admin_ConfigureBuildMaster, null, null, () => client.GetAsync(ConfigureArtifactSettingsPage.BuildUrl()));

            // Only the absence of 403 is required here, so a redirect or any other non-forbidden
            // status also passes.
            Assert.NotEqual(HttpStatusCode.Forbidden, allowed.StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, denied.StatusCode);
        }

        /// <summary>
        /// The select page links to the upload page for a normal application; when
        /// ArtifactStorageMode is Disabled it hides that link but still offers attaching a package.
        /// </summary>
        [Fact]
        public async Task SelectingAnArtifactOffersTheUploadUnlessTheApplicationDisablesArtifacts()
        {
            var build = await CreateBuildAsync(CreateApplication("Artifacts Select"));
            var disabled = await CreateBuildAsync(CreateApplication("Artifacts Disabled", new ApplicationConfiguration { ArtifactStorageMode = ArtifactStorageMode.Disabled }));
            using var client = this.host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync(SelectArtifactPage.BuildUrl(build.Build_Id));
            var disabledPage = await client.GetStringAsync(SelectArtifactPage.BuildUrl(disabled.Build_Id));

            Assert.Contains(UploadArtifactPage.BuildUrl(build.Build_Id), page);
            Assert.Contains("Artifacts have been disabled", disabledPage);
            Assert.DoesNotContain(UploadArtifactPage.BuildUrl(disabled.Build_Id), disabledPage);
            Assert.Contains("Attach Package", disabledPage);
        }

        /// <summary>
        /// Browsing works from the archive's entry paths: the root lists only top-level entries and
        /// folders, "/bin/" lists that folder's direct children, and a file's download link returns
        /// the entry's own text.
        /// </summary>
        [Fact]
        public async Task BrowsingAnArtifactListsAFoldersFilesAndDownloadsAFileInsideIt()
        {
            var build = await CreateBuildAsync(CreateApplication("Artifacts Browse"));
            using var client = this.host.CreateBehindLicenceCheckClient();
            await UploadAsync(client, build.Build_Id, "Web", "web.zip", Zip("index.html", "bin/app.dll", "bin/sub/x.txt"));

            var root = await client.GetStringAsync(BrowseArtifactPage.BuildUrl(build, "Web"));
            var bin = await client.GetStringAsync(BrowseArtifactPage.BuildUrl(build, "Web", "/bin/"));
            // Takes the href of the first "download" link on the bin page and HTML-decodes it,
            // since the link is written into the markup entity-encoded.
            var download = WebUtility.HtmlDecode(Regex.Match(bin, "href=\"([^\"]+)\"[^>]*>download</a>").Groups[1].Value);

            Assert.Contains(">bin</a>", root);
            Assert.Contains("index.html", root);
            Assert.DoesNotContain("app.dll", root);
            Assert.Contains(">sub</a>", bin);
            Assert.DoesNotContain("index.html", bin);
            // The entry was written as "content of bin/app.dll" by Zip, so an exact match proves
            // that the right entry inside the archive was served.
            Assert.Equal("content of bin/app.dll", await client.GetStringAsync(download));
        }

        /// <summary>
        /// Two builds of one application each store an artifact named "Web"; the download handler,
        /// addressed by application, build number and name, must return each build's own bytes.
        /// </summary>
        [Fact]
        public async Task EachBuildsArtifactDownloadsAsItsOwnZip()
        {
            var app = CreateApplication("Artifacts Download");
            var first = await CreateBuildAsync(app);
            var second = await CreateBuildAsync(app);
            var (zipOne, zipTwo) = (Zip("one.txt"), Zip("two.txt", "three.txt"));
            using var client = this.host.CreateBehindLicenceCheckClient();
            await UploadAsync(client, first.Build_Id, "Web", "web.zip", zipOne);
            await UploadAsync(client, second.Build_Id, "Web", "web.zip", zipTwo);

            var one = await client.GetByteArrayAsync(ArtifactDownloadHandler.BuildUrl(app.Id, null, first.Build_Number, "Web"));
            var two = await client.GetByteArrayAsync(ArtifactDownloadHandler.BuildUrl(app.Id, null, second.Build_Number, "Web"));

            // Byte equality with the uploaded arrays shows that the handler serves the stored zip
            // unchanged, not a rebuilt archive.
            Assert.Equal(zipOne, one);
            Assert.Equal(zipTwo, two);
        }

        [Fact]
        public async Task PurgingAnArtifactRemovesItsFileAndItsRow()
        {
            var build = await CreateBuildAsync(CreateApplication("Artifacts Purge"));
            using var client = this.host.CreateBehindLicenceCheckClient();
            await UploadAsync(client, build.Build_Id, "Web", "web.zip", Zip("index.html"));
            // The path is read before purging, because the row that yields it is gone afterwards.
            var path = (await Artifact.GetArtifactAsync(build.Build_Id, "Web")).FullPath;

            // Presses the page's "Purge Artifact" button through TestHost.PostBackAsync.
            var purge = await TestHost.PostBackAsync(client, PurgeArtifactPage.BuildUrl(build.Build_Id, "Web"), "Purge Artifact");

            // A successful purge answers with a script that closes its modal, not with a full
            // page.
            Assert.Contains("AhModal.Close", await purge.Content.ReadAsStringAsync());
            Assert.Null(await DB.Artifacts_GetArtifactByBuildIdAsync(build.Build_Id, "Web"));
            Assert.False(File.Exists(path));
            // With the only artifact purged, the build's artifacts tab falls back to its
            // empty-list message.
            Assert.Contains("No artifacts found", await client.GetStringAsync(ListBuildArtifactsPage.BuildUrl(build)));
        }

        /// <summary>
        /// Removes the stored file but keeps the database row, so the pages must report the missing
        /// file instead of failing.
        /// </summary>
        [Fact]
        public async Task AnArtifactWhoseFileIsGoneIsShownAsSuchAndIsNotFoundForDownload()
        {
            var build = await CreateBuildAsync(CreateApplication("Artifacts Gone"));
            using var client = this.host.CreateBehindLicenceCheckClient();
            await UploadAsync(client, build.Build_Id, "Web", "web.zip", Zip("index.html"));
            var path = (await Artifact.GetArtifactAsync(build.Build_Id, "Web")).FullPath;
            // File.Delete throws on a read-only file, so the attributes are reset first.
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);

            var download = await client.GetAsync(ArtifactDownloadHandler.BuildUrl(build.Application_Id, null, build.Build_Number, "Web"));
            var browse = await client.GetStringAsync(BrowseArtifactPage.BuildUrl(build, "Web"));

            Assert.Equal(HttpStatusCode.NotFound, download.StatusCode);
            Assert.Contains("files are not accessible or have been deleted", browse);
            Assert.Contains("File no longer accessible or deleted", await client.GetStringAsync(ListBuildArtifactsPage.BuildUrl(build)));
        }

        /// <summary>
        /// The administration list shows the artifacts of all applications unless an ApplicationId
        /// query value narrows it to one.
        /// </summary>
        [Fact]
        public async Task TheAdministrationListsTheArtifactsOfEveryApplicationOrOfTheOneChosen()
        {
            var alpha = CreateApplication("Artifacts Alpha");
            var beta = CreateApplication("Artifacts Beta");
            using var client = this.host.CreateBehindLicenceCheckClient();
            await UploadAsync(client, (await CreateBuildAsync(alpha)).Build_Id, "AlphaSite", "a.zip", Zip("a.txt"));
            await UploadAsync(client, (await CreateBuildAsync(beta)).Build_Id, "BetaSite", "b.zip", Zip("b.txt"));

            var all = await client.GetStringAsync(ListArtifactsPage.BuildUrl());
            var onlyBeta = await client.GetStringAsync(ListArtifactsPage.BuildUrl() + "?ApplicationId=" + beta.Id);

            Assert.Contains("AlphaSite", all);
            Assert.Contains("BetaSite", all);
            Assert.DoesNotContain("AlphaSite", onlyBeta);
            Assert.Contains("BetaSite", onlyBeta);
        }

        /// <summary>
        /// An application (with the slug that the new-application pages give it) whose two builds each ran a deployment that recorded
        /// unit tests: Adds passed both times, Divides passed in the first and failed in the second, where Waits (in no group) took 90.5 s.
        /// </summary>
        private async Task<(ApplicationId App, Builds_Extended[] Builds, int[] Executions)> RecordTestRunsAsync(string name)
        {
            // The slug is generated the same way as on the new-application pages, because the test
            // result URLs address the application by it.
            var app = CreateApplication(name, new ApplicationConfiguration { Slug = ApplicationConfiguration.GenerateSlug(name) });
            // A pipeline "Main" with one stage, "Integration", is written to the raft; the
            // pipeline cache is cleared so that CreateBuildAsync can find it.
            RaftItems.WriteItem(RaftItemType.Pipeline, app, "Main", new Pipeline { Stages = { new() { Name = "Integration" } } }.ToJson());
            PipelineCache.InvalidateAll();
            var db = new DB.Context();
            var builds = new Builds_Extended[2];
            var executions = new int[2];
            // Two passes give two builds, each with its own deployment execution, so history and
            // list pages have more than one run to show.
            for (int i = 0; i < 2; i++)
            {
                var build = await BuildModel.CreateBuildAsync(app.Id, null, null, "Main", new Dictionary<string, string>(), null);
                // Promotes the build to "Integration" as "Admin" and starts that stage's
                // execution; the returned id is the parent of the target execution created next.
                var deployment = await db.Builds_CreateStageExecutionAsync(await db.Builds_PromoteBuildAsync(build.BuildId, "Integration", "Admin", false, null), null, null, "Admin");
                // The id of this stage target execution ("Deploy", index 0) is what the inserted
                // test rows and the TestResultsPage and ViewTestLogPage URLs refer to.
                executions[i] = await db.Builds_CreatePipelineStageTargetExecutionAsync(deployment, 0, "Deploy", null);
                builds[i] = DB.Builds_GetBuildById(build.BuildId);
                // the rows that an execution's test operations (DotNet::Test, Python::Execute-PyUnit) would record go in here
                await this.host.Database.ExecuteAsync(
                    $"INSERT INTO \"BuildTestResults\" VALUES ({executions[i]}, 1, 'Unit', 'Adds', 'P', 'adds', '2026-12-01 10:00', '2026-12-01 10:00:02'), " +
                    $"({executions[i]}, 2, 'Unit', 'Divides', '{(i == 0 ? 'P' : 'F')}', 'divided by zero in run {i}', '2026-12-01 10:00:02', '2026-12-01 10:00:05')" +
                    (i == 1 ? $", ({executions[i]}, 3, NULL, 'Waits', 'I', 'waited', '2026-12-01 10:00', '2026-12-01 10:01:30.5')" : ""));
            }
            // Callers take the application for application-level lists, the builds for build tabs
            // and the execution ids for execution-level pages.
            return (app, builds, executions);
        }

        /// <summary>
        /// Only the second build is shown, and its tests must appear in a single details block, not
        /// once per grouping.
        /// </summary>
        [Fact]
        public async Task TheBuildsUnitTestsTabShowsItsDeploymentsTestsOnce()
        {
            var (app, builds, _) = await this.RecordTestRunsAsync("Tests Tab");
            using var client = this.host.CreateBehindLicenceCheckClient();

            var tab = await client.GetStringAsync(BuildUnitTestsPage.BuildUrl(app, builds[1].Build_Id, builds[1].Release_Number, builds[1].Build_Number));

            Assert.Single(Regex.Matches(tab, "Unit Execution Test Details"));
            // Run 1 holds Adds 'P', Divides 'F' and Waits 'I', so one failed, one passed and three
            // in total; Waits counts only toward the total.
            Assert.Contains("1 failed | 1 passed | 3 total", tab);
            Assert.Contains("2: Divides", tab);
        }

        /// <summary>
        /// Totals are counted per build and per group: run 0's Unit group is 2/2 passed, run 1's
        /// Unit group is 1/2 passed with Divides failed, and run 1's ungrouped Waits is 0/1 passed.
        /// </summary>
        [Fact]
        public async Task TheTestResultListsShowEachBuildsTotalsByGroup()
        {
            var (app, _, _) = await this.RecordTestRunsAsync("Tests Lists");
            using var client = this.host.CreateBehindLicenceCheckClient();

            // The application-level list and the build-level list must show the same totals.
            foreach (var url in new[] { ListTestResultsPage.BuildUrl(app.Id), BuildTestResultsPage.BuildUrl(app.Id) })
            {
                var list = await client.GetStringAsync(url);
                Assert.Contains("2/2 passed", list);
                Assert.Contains("1/2 passed", list);
                Assert.Contains("0/1 passed", list);
            }
        }

        [Fact]
        public async Task AnExecutionsTestResultsShowEachGroupAndFilterByStatus()
        {
            var (_, _, executions) = await this.RecordTestRunsAsync("Tests Results");
            using var client = this.host.CreateBehindLicenceCheckClient();

            var all = await client.GetStringAsync(TestResultsPage.BuildUrl(executions[1]));
            // With Status=F only Divides is listed; the empty message still appears, so at least
            // one section has no failed test to show.
            var failed = await client.GetStringAsync(TestResultsPage.BuildUrl(executions[1]) + "&Status=F");
            // An execution id that doesn't exist gives 404, not an empty results page.
            var unknown = await client.GetAsync(TestResultsPage.BuildUrl(int.MaxValue));

            Assert.Contains("3: Waits", all);
            // Waits ran for 90.5 seconds, which the page formats as "1min 30.50s".
            Assert.Contains("1min 30.50s", all);
            Assert.DoesNotContain("No unit tests to display.", all);
            Assert.Contains("2: Divides", failed);
            Assert.DoesNotContain("1: Adds", failed);
            Assert.Contains("No unit tests to display.", failed);
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        }

        [Fact]
        public async Task AnExecutionsTestResultsOfAGroupWithNoTestsShowAnEmptyList()
        {
            var (_, _, executions) = await this.RecordTestRunsAsync("Tests Empty Group");
            using var client = this.host.CreateBehindLicenceCheckClient();

            // Group "Integration" exists as a stage name but holds no test rows, so the page must
            // answer 200 with an empty list instead of an error.
            var none = await client.GetAsync(TestResultsPage.BuildUrl(executions[1], "Integration"));

            Assert.Equal(HttpStatusCode.OK, none.StatusCode);
            Assert.Contains("Tests Completed", await none.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task ATestsHistoryListsItsRunsAndFiltersByStatus()
        {
            var (app, _, executions) = await this.RecordTestRunsAsync("Tests History");
            using var client = this.host.CreateBehindLicenceCheckClient();

            // The history of Divides in group "Unit" covers both runs; ApplicationIdFilter is
            // added as a query value to keep the list to this application.
            var history = await client.GetStringAsync(TestHistoryPage.BuildUrl(app.Id, "Divides", executions[1], "Unit") + "&ApplicationIdFilter=" + app.Id);
            var failures = await client.GetStringAsync(TestHistoryPage.BuildUrl(app.Id, "Divides", executions[1], "Unit") + "&ApplicationIdFilter=" + app.Id + "&StatusCode=F");

            // Divides ran once per build, so the row marker appears exactly twice.
            Assert.Equal(2, Regex.Matches(history, "Tests History</td>").Count);
            Assert.Contains("Passed", history);
            Assert.Contains("Failed", failures);
            // StatusCode=F keeps only run 1, where Divides failed, so no "Passed" text is left.
            Assert.DoesNotContain("Passed", failures);
        }

        [Fact]
        public async Task ATestsLogShowsItsOutputInAGroupOrInNoneAndAnUnknownTestClosesTheWindow()
        {
            var (_, _, executions) = await this.RecordTestRunsAsync("Tests Log");
            using var client = this.host.CreateBehindLicenceCheckClient();

            // A test is addressed by execution, group and sequence number; sequence 2 in "Unit" of
            // run 1 is the failed Divides.
            var log = await client.GetStringAsync(ViewTestLogPage.BuildUrl(executions[1], "Unit", 2));
            var unknown = await client.GetStringAsync(ViewTestLogPage.BuildUrl(executions[1], "Unit", 9));

            Assert.Contains("divided by zero in run 1", log);
            Assert.Contains("Failed", log);
            // Waits has a NULL group, so its log is requested with a null group and sequence 3.
            Assert.Contains("waited", await client.GetStringAsync(ViewTestLogPage.BuildUrl(executions[1], null, 3)));
            Assert.DoesNotContain("<main", unknown);
            // Sequence 9 doesn't exist: the window gets a script that closes it instead of a page
            // body.
            Assert.Contains("AhModal.Close", unknown);
        }
    }
}
