/*
 * Drives the build pages through HTTP clients from the shared TestHost: creating and numbering
 * builds, the list and a build's tabs, Git-based builds, packages and containers, editing, status
 * changes, purging, and build and release variables. Most applications get a two-stage "Standard"
 * pipeline written to the raft, and builds are made either directly through BuildModel or by
 * posting the pages' forms. Form posts go through PostFormAsync, imported statically from
 * ApplicationPagesTests and wrapped here by PostAsync, which fills the form's fields from
 * positional values and presses the named button. The Git tests build real local repositories with
 * the git command line and register them as synced connections before any page is opened.
 * Assertions read both the returned HTML and the database rows the pages wrote.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Variables;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases.Variables;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Serialization;
using Xunit;
using static BuildMaster.WebApplication.Tests.ApplicationPagesTests;
using ApplicationId = Privobex.BuildMaster.ApplicationId;

namespace BuildMaster.WebApplication.Tests
{
    /// <summary>The build pages behind the licence check: creating and listing builds, a build's tabs, editing it, and build and release variables.</summary>
    [Collection("WebApplication")]
    public sealed class BuildPagesTests(TestHost host)
    {
        /// <summary>An application (numbered by the scheme) with the two-stage pipeline "Standard" and the pipeline's template variables.</summary>
        private static ApplicationId CreateApplication(string name, string buildNumberScheme = "Sequential", params TemplateVariable[] variables)
        {
            // Release scheme "MajorMinor" and the given build number scheme; "Sequential",
            // "Unique" and "DateTimeBased" are all used below.
            var app = new ApplicationId(new DB.Context().Applications_CreateApplication(name, "MajorMinor", buildNumberScheme).Value);
            // Invalidated right after creation so the pages see the new application.
            ApplicationCache.Invalidate();
            // The two stages give release and build pages a real pipeline to show; "Integration"
            // is also what the packages and status pages can refer to.
            var pipeline = new Pipeline { Stages = { new() { Name = "Integration" }, new() { Name = "Production" } } };
            foreach (var v in variables)
                pipeline.TemplateVariables.Add(v);
            RaftItems.WriteItem(RaftItemType.Pipeline, app, "Standard", pipeline.ToJson());
            // Cleared after the write so that BuildModel and the pages load the new "Standard"
            // pipeline.
            PipelineCache.InvalidateAll();
            return app;
        }

        /// <summary>
        /// Creates a build on the "Standard" pipeline in the given release (null when none is
        /// named) and returns only its id.
        /// </summary>
        private static async Task<int> CreateBuildAsync(ApplicationId app, string releaseNumber = null) => (await BuildModel.CreateBuildAsync(app.Id, releaseNumber, null, "Standard", null, null)).BuildId;

        /// <summary>
        /// Returns only the response body, for tests that assert on the page text; PostFormAsync
        /// itself is used where the status code matters.
        /// </summary>
        private static async Task<string> PostAsync(HttpClient client, string url, string button, params string[] values) => await (await PostFormAsync(client, url, button, values)).Content.ReadAsStringAsync();

        /// <summary>
        /// The values are positional: the second is the build number and the third the pipeline,
        /// and a non-empty fourth value makes the page open the new execution instead of the build.
        /// </summary>
        [Fact]
        public async Task BuildsCreatedOnThePageAreListedAndATakenNumberIsRefused()
        {
            var app = CreateApplication("Build Pages Create");
            using var client = host.CreateBehindLicenceCheckClient();
            var url = CreateBuildPage.BuildUrl(app.Id);

            var first = await PostAsync(client, url, "Create Build", "", "", "Standard", "");
            await PostAsync(client, url, "Create Build", "", "7", "Standard", "");
            // Number 7 was just taken by the previous post, so this one is refused.
            var taken = await PostAsync(client, url, "Create Build", "", "7", "Standard", "");
            var advanced = await PostAsync(client, url, "Create Build", "", "", "Standard", "checked");
            var list = await client.GetStringAsync(ListBuildsPage.BuildUrl(app));

            Assert.Contains("/builds/build?buildId=", first);
            Assert.Contains("Could not create build", taken);
            Assert.Contains("/executions/execution-in-progress?ExecutionId=", advanced);
            // The posts with no number got 1 and 3: the later one follows the count of builds, not
            // 7, and the refused post added nothing.
            Assert.Equal(["1", "3", "7"], DB.Builds_GetBuilds(app.Id, null, null, 10).Select(b => b.Build_Number).Order());
            Assert.Contains("#1", list);
            Assert.Contains("#7", list);
        }

        [Fact]
        public async Task TheFirstActiveReleaseIsPreselectedByItsNumberWhenUnnamedAndTheBuildGoesIntoIt()
        {
            var app = CreateApplication("Build Pages Release");
            Privobex.BuildMaster.API.Releases.CreateRelease(app.Id, "Standard", "1.0");
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync(CreateBuildPage.BuildUrl(app.Id));
            await PostAsync(client, CreateBuildPage.BuildUrl(app.Id), "Create Build", "1.0", "", "");

            Assert.Contains("data-wfnam=\"Standard\" selected=\"selected\">1.0</option>", page);
            Assert.Equal("1.0", DB.Builds_GetBuilds(app.Id, null, null, 10).Single().Release_Number);
        }

        [Fact]
        public async Task TheListShowsTwentyFiveBuildsUnlessAllAreAsked()
        {
            var app = CreateApplication("Build Pages Many");
            for (int i = 0; i < 26; i++)
                await CreateBuildAsync(app);
            using var client = host.CreateBehindLicenceCheckClient();

            var some = await client.GetStringAsync("/builds?ApplicationId=" + app.Id);
            var all = await client.GetStringAsync("/builds?ApplicationId=" + app.Id + "&Count=all");

            // The trailing "<" keeps "#1" from matching "#10" to "#19"; with 26 builds the default
            // page of 25 leaves out only the oldest, #1.
            Assert.DoesNotContain("#1<", some);
            Assert.Contains("#26<", some);
            Assert.Contains("#1<", all);
        }

        /// <summary>
        /// "Sequential" counts within each release while "Unique" counts across the whole
        /// application; "DateTimeBased" makes a number from the time of creation.
        /// </summary>
        [Fact]
        public async Task ABuildIsNumberedByTheApplicationsScheme()
        {
            var perRelease = CreateApplication("Build Pages Sequential");
            var perApplication = CreateApplication("Build Pages Unique", "Unique");
            foreach (var app in new[] { perRelease, perApplication })
            {
                Privobex.BuildMaster.API.Releases.CreateRelease(app.Id, "Standard", "1.0");
                Privobex.BuildMaster.API.Releases.CreateRelease(app.Id, "Standard", "2.0");
                await CreateBuildAsync(app, "1.0");
                await CreateBuildAsync(app, "1.0");
                await CreateBuildAsync(app, "2.0");
                // Builds go into 1.0, 1.0, 2.0, 1.0 in that order for each application.
                await CreateBuildAsync(app, "1.0");
            }
            var dated = CreateApplication("Build Pages Dated", "DateTimeBased");
            var date = (await BuildModel.CreateBuildAsync(dated.Id, null, null, "Standard", null, null)).Build.Build_Number;

            string Numbers(ApplicationId app) => string.Join(",", DB.Builds_GetBuilds(app.Id, null, null, 10).OrderBy(b => b.Build_Id).Select(b => b.Build_Number));
            // Per release the fourth build is the third of 1.0, giving 1,2,1,3; per application it
            // is simply 1,2,3,4.
            Assert.Equal("1,2,1,3", Numbers(perRelease));
            Assert.Equal("1,2,3,4", Numbers(perApplication));
            // A date-and-time number is 14 digits beginning with "20".
            Assert.Matches("^20[0-9]{12}$", date);
        }

        /// <summary>Deleting a build's note from its overview deletes that note alone, not also the release's note of the same number.</summary>
        [Fact]
        public async Task DeletingABuildNoteFromTheBuildsOverviewKeepsTheReleaseNoteOfTheSameNumber()
        {
            var app = CreateApplication("Build Pages Notes");
            Privobex.BuildMaster.API.Releases.CreateRelease(app.Id, "Standard", "1.0");
            var build = await CreateBuildAsync(app, "1.0");
            var release = DB.Releases_GetReleaseSlim(app.Id, "1.0").Release_Id;
            // The release note is created with the build's id, and both notes get sequence 1, so
            // the two differ only in which table they belong to.
            DB.Releases_CreateOrUpdateReleaseNote(release, "release note", build, null);
            DB.Builds_CreateOrUpdateBuildNote(build, "build note", null);
            using var client = host.CreateBehindLicenceCheckClient();

            var overview = await client.GetStringAsync(BuildOverviewPage.BuildUrl(app, build));
            // The delete links are HTML-decoded because the page writes them entity-encoded.
            var deleteLinks = System.Text.RegularExpressions.Regex.Matches(overview, "/releases/delete-note[^\"]*").Select(m => System.Net.WebUtility.HtmlDecode(m.Value)).ToList();
            // The second link is the build note's; pressing "Yes, delete note" on it must not
            // touch the release note of the same number.
            await PostAsync(client, deleteLinks[1], "Yes, delete note");

            Assert.Equal(2, deleteLinks.Count);
            Assert.Null(DB.Builds_GetBuildNote(build, 1));
            Assert.Equal("release note", DB.Releases_GetReleaseNote(release, 1)?.Notes_Text);
        }

        internal static void Git(string folder, string arguments)
        {
            // The commit identity is passed on the command line so commits succeed whatever git
            // configuration the machine has.
            using var git = Process.Start(new ProcessStartInfo("git", "-c user.name=Tester -c user.email=tester@example.invalid " + arguments) { WorkingDirectory = folder, RedirectStandardError = true });
            git.WaitForExit();
            // The exit code is checked with standard error in the message, so a failing git
            // command shows its own output.
            Assert.True(git.ExitCode == 0, "git " + arguments + ": " + git.StandardError.ReadToEnd());
        }

        /// <summary>A repository with master (two commits) and develop (a third), as a synced Git connection of the application.</summary>
        private async Task<GitConnection> CreateRepositoryAsync(ApplicationId app, string name)
        {
            var work = Path.Combine(host.Database.DataDirectory, name);
            Directory.CreateDirectory(work);
            // The repository starts on a branch named master, whatever the machine's default
            // branch name is.
            Git(work, "init -q -b master");
            // The first two commits land on master; the third is preceded by creating develop, so
            // develop holds all three commits and master two.
            foreach (var (branch, file, message) in new[] { ("master", "a.txt", "first"), ("master", "b.txt", "second"), ("develop", "c.txt", "third") })
            {
                if (branch == "develop")
                    Git(work, "checkout -q -b develop");
                File.WriteAllText(Path.Combine(work, file), message);
                Git(work, "add -A");
                Git(work, "commit -q -m " + message);
            }
            // Switching back leaves master checked out.
            Git(work, "checkout -q master");
            // Set only when it is unset, so one test class doesn't override a path another already
            // set.
            BuildMasterConfig.System.WebTempPath ??= Path.Combine(host.Database.DataDirectory, "web");
            // The repository URL is the local folder, so no network is needed; SyncLocal keeps a
            // local copy for the pages to read.
            var repository = new Privobex.Extensions.Git.GenericGitRepository { RepositoryUrl = work, SyncLocal = true };
            // Stored as a secure resource of the application and wrapped as a GitConnection by its
            // new id.
            var connection = GitConnection.FromSecureResourceId(DB.SecureResources_CreateOrUpdateSecureResource(name, null, app.Id, "R", repository.SerializeToPersistedObjectXml()).Value);
            // Waits for the sync to finish so that branches and commits can be read at once.
            await connection.BeginSyncAsync(waitForCompletion: true);
            return connection;
        }

        [Fact]
        public async Task GitBuildsRecordTheBranchHeadAndTheCodeTabComparesTwoOfThem()
        {
            var app = CreateApplication("Build Pages Git");
            var connection = await this.CreateRepositoryAsync(app, "BuildPagesRepo");
            // Maps each branch name to its head commit hash, for comparing with what the builds
            // record.
            var heads = await connection.GetBranchesAsync().ToDictionaryAsync(b => b.Name, b => b.Commit.Hash);
            using var client = host.CreateBehindLicenceCheckClient();

            // With a Git connection the create-build page redirects; the Location header gives the
            // Git build page, whose form is then posted.
            var redirect = await client.GetAsync(CreateBuildPage.BuildUrl(app.Id));
            var gitPage = redirect.Headers.Location.ToString();
            // The first form value is the branch.
            await PostAsync(client, gitPage, "Create Build", "master");
            await PostAsync(client, gitPage, "Create Build", "develop");
            var builds = DB.Builds_GetBuilds(app.Id, null, null, 10).OrderBy(b => b.Build_Id).ToList();
            // The code tab shows the develop build compared against the master build.
            var code = await client.GetStringAsync(BuildCodePage.BuildUrl(builds[1], builds[0].Build_Id));
            var select = await client.GetStringAsync(SelectBuildComparisonPage.BuildUrl(builds[1].Build_Id));
            // The comparison picker loads its choices through a URL embedded in its script;
            // fetching that URL returns the JSON entries.
            var others = await client.GetStringAsync(System.Text.RegularExpressions.Regex.Match(select, "ajax:\\{url:\"([^\"]+)\"").Groups[1].Value);

            Assert.StartsWith("/projects/builds/create", gitPage);
            // Each build records the branch it was made from and that branch's head hash at
            // creation.
            Assert.Equal([("master", heads["master"]), ("develop", heads["develop"])], builds.Select(b => (b.GitBranch_Name, b.GitCommit.ToString())));
            // The first 7 characters of the hash are what the page shows.
            Assert.Contains(heads["develop"][..7], code);
            Assert.Contains("third", code);
            Assert.Contains("},{ajax:", select);
            // The master build is offered as "Build 1" with the same 7-character hash.
            Assert.Contains("\"text\":\"Build 1 (Commit: " + heads["master"][..7] + ")\"", others);
        }

        [Fact]
        public async Task WithoutAPipelineAGitBuildRunsTheBuildScriptOnTheServerChosen()
        {
            // Created directly, without CreateApplication, so this application has no pipeline.
            var app = new ApplicationId(new DB.Context().Applications_CreateApplication("Build Pages Script", "MajorMinor", "Sequential").Value);
            ApplicationCache.Invalidate();
            // An OtterScript "BuildIt.otter" in the raft provides the script the Git build runs.
            RaftItems.WriteItem(RaftItemType.Script, app, "BuildIt.otter", "Log-Information built;");
            // A server with a local agent; its id is posted as the second form value to choose
            // where the script runs.
            var server = DB.Servers_CreateOrUpdateServer("build-pages-local", new Privobex.BuildMaster.Extensibility.Agents.Local.LocalAgent().SerializeToPersistedObjectXml()).Value;
            await this.CreateRepositoryAsync(app, "BuildPagesScriptRepo");
            using var client = host.CreateBehindLicenceCheckClient();

            var started = await PostAsync(client, Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Git.CreateGitBuildPage.BuildUrl(app), "Create Build", "master", server.ToString());

            Assert.Contains("/executions/execution-in-progress?ExecutionId=", started);
            var build = DB.Builds_GetBuilds(app.Id, null, null, 10).Single();
            // The build keeps the branch and records no pipeline.
            Assert.Equal(("master", null), (build.GitBranch_Name, build.Pipeline_Name));
        }

        [Fact]
        public async Task WithTwoRepositoriesTheRepositoryIsChosenFirst()
        {
            var app = CreateApplication("Build Pages Two Repositories");
            await this.CreateRepositoryAsync(app, "BuildPagesRepoOne");
            await this.CreateRepositoryAsync(app, "BuildPagesRepoTwo");
            using var client = host.CreateBehindLicenceCheckClient();

            // With two repositories the Git build page redirects to a page for choosing between
            // them.
            var redirect = await client.GetAsync(Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Git.CreateGitBuildPage.BuildUrl(app));
            var choice = await client.GetStringAsync(redirect.Headers.Location.ToString());

            Assert.Contains("BuildPagesRepoOne", choice);
            Assert.Contains("BuildPagesRepoTwo", choice);
        }

        [Fact]
        public async Task WithoutACIServerExtensionThereIsNoProjectToImportFrom()
        {
            var app = CreateApplication("Build Pages CI");
            using var client = host.CreateBehindLicenceCheckClient();

            // Both pages are opened on an application without any CI connection and must render
            // their empty states.
            var import = await client.GetStringAsync(Privobex.BuildMaster.Web.WebApplication.Pages.Builds.CI.ImportCiBuildPage.BuildUrl(app));
            var list = await client.GetStringAsync(Privobex.BuildMaster.Web.WebApplication.Pages.CI.ListCIServerBuildsPage.BuildUrl(app));

            Assert.Contains("A CI project repository was not found in this application", import);
            Assert.Contains("No CI Server Connections", list);
        }

        [Fact]
        public async Task APackageAndAContainerAreAttachedAndShownOnTheOverviewAndEmptyFieldsAreRefused()
        {
            var app = CreateApplication("Build Pages Packages");
            var build = await CreateBuildAsync(app);
            var feed = Path.Combine(host.Database.DataDirectory, "build-pages-feed");
            // A universal package feed whose URL is a local folder.
            DB.SecureResources_CreateOrUpdateSecureResource("BuildPagesFeed", null, app.Id, "R", new Privobex.Extensions.PackageSources.UniversalPackageSource { FeedUrl = feed }.SerializeToPersistedObjectXml());
            DB.Credentials_CreateOrUpdateCredential("BuildPagesProGet", null, app.Id, null, new Privobex.Extensions.Credentials.ProGetServiceCredentials { ServiceUrl = "http://127.0.0.1:5056/" }.SerializeToPersistedObjectXml());
            // A Docker repository linked by its last argument to the "BuildPagesProGet" credential
            // created just above.
            DB.SecureResources_CreateOrUpdateSecureResource("BuildPagesDocker", null, app.Id, "R", new Privobex.Extensions.SecureResources.ProGetDockerRepository { FeedName = "containers", RepositoryName = "web/app" }.SerializeToPersistedObjectXml(), "BuildPagesProGet");
            using var client = host.CreateBehindLicenceCheckClient();

            // Values are feed, package name and version; a blank name must be refused with
            // "Required".
            var noName = await PostAsync(client, "/builds/add-package?BuildId=" + build, "Attach Package", feed, "", "1.2.3");
            await PostAsync(client, "/builds/add-package?BuildId=" + build, "Attach Package", feed, "mylib", "1.2.3");
            // Values are repository, tag and digest; a blank tag must be refused.
            var noTag = await PostAsync(client, "/builds/add-container?BuildId=" + build, "Attach Container", "BuildPagesDocker", "", "sha256:abc");
            await PostAsync(client, "/builds/add-container?BuildId=" + build, "Attach Container", "BuildPagesDocker", "v1", "sha256:abc");
            var overview = await client.GetStringAsync(BuildOverviewPage.BuildUrl(app, build));

            Assert.Contains("Required", noName);
            Assert.Contains("Required", noTag);
            Assert.Contains("mylib 1.2.3", overview);
            // The container is shown as repository path and tag joined by a colon.
            Assert.Contains("web/app:v1", overview);
        }

        [Fact]
        public async Task EditingRenumbersABuildRecordsItsScanAndRefusesATakenNumberOrABadCommit()
        {
            var app = CreateApplication("Build Pages Edit");
            var first = await CreateBuildAsync(app);
            var second = await CreateBuildAsync(app);
            using var client = host.CreateBehindLicenceCheckClient();

            // Positional values: first the number, fifth the branch, eleventh and twelfth the scan
            // project and version, and fourteenth the count that is read back as PGLastCount.
            await PostAsync(client, EditBuildPage.BuildUrl(first), "Save", "9", "", "Standard", "", "main", "", "", "", "", "", "proj", "1.0", "2026-12-01", "3", "1");
            // Number 9 now belongs to the first build, so the second build can't take it.
            var taken = await PostAsync(client, EditBuildPage.BuildUrl(second), "Save", "9", "", "Standard");
            // The sixth value is the commit hash; "zz" isn't hexadecimal.
            var badCommit = await PostAsync(client, EditBuildPage.BuildUrl(second), "Save", "2", "", "Standard", "", "", "zz");

            var edited = DB.Builds_GetBuildById(first);
            Assert.Equal(("9", "main", "proj", 3), (edited.Build_Number, edited.GitBranch_Name, edited.BuildConfiguration.PGProject, edited.BuildConfiguration.PGLastCount));
            Assert.Contains("Build Number already exists", taken);
            Assert.Contains("Invalid Hash format", badCommit);
            // Both refused saves left the second build's number unchanged.
            Assert.Equal("2", DB.Builds_GetBuildById(second).Build_Number);
        }

        [Fact]
        public async Task ThePackagesTabAsksForAProGetConnectionThenForAScanThenListsTheBuildsPackagesFromTheServer()
        {
            var app = CreateApplication("Build Pages Dependencies");
            var build = await CreateBuildAsync(app);
            var sca = Path.Combine(host.Database.DataDirectory, "build-pages-sca");
            Directory.CreateDirectory(Path.Combine(sca, "proj"));
            // A scan of "proj" version 1.0 in which one package is compliant and a prerelease npm
            // package is noncompliant.
            File.WriteAllText(Path.Combine(sca, "proj", "1.0.json"), """
                {"project": "proj", "version": "1.0", "viewBuildUrl": "http://127.0.0.1/builds/proj/1.0", "packages": [
                  {"purl": "pkg:nuget/Good.Lib@2.0.0", "compliance": {"result": "Compliant"}},
                  {"purl": "pkg:npm/left-pad@1.0.0-beta", "compliance": {"result": "Noncompliant", "detail": "licence not allowed"}}]}
                """);
            // An issue file for the same version, naming the noncompliant package.
            File.WriteAllText(Path.Combine(sca, "proj", "1.0.issues.json"), """[{"purl": "pkg:npm/left-pad@1.0.0-beta", "number": "PGI-1", "title": "licence", "resolved": false}]""");
            using var server = await StandIn.StartAsync("PackageFeedStandIn", "--folder", sca, "--sca", sca);
            using var client = host.CreateBehindLicenceCheckClient();
            // Requests the packages tab with the X-Ah-Partial-Render header and reloads the build
            // each time so the URL reflects the latest edit.
            async Task<string> TabAsync()
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, PackagesAndDependenciesPage.BuildUrl(DB.Builds_GetBuildById(build)));
                request.Headers.Add("X-Ah-Partial-Render", "ahc1");
                return await (await client.SendAsync(request)).Content.ReadAsStringAsync();
            }

            var withoutConnection = await TabAsync();
            // The credential has no application, so it is deleted in the finally block even when
            // an assertion fails.
            var proGet = DB.Credentials_CreateOrUpdateCredential("ProGet", null, null, null, new Privobex.Extensions.Credentials.ProGetServiceCredentials { ServiceUrl = server.Url }.SerializeToPersistedObjectXml()).Value;
            try
            {
                var notScanned = await TabAsync();
                await PostAsync(client, EditBuildPage.BuildUrl(build), "Save", "1", "", "Standard", "", "", "", "", "", "", "", "proj", "2.0", "2026-12-01");
                var notOnServer = await TabAsync();
                await PostAsync(client, EditBuildPage.BuildUrl(build), "Save", "1", "", "Standard", "", "", "", "", "", "", "", "proj", "1.0", "2026-12-01");
                var scanned = await TabAsync();

                Assert.Contains("ProGet Connection Required", withoutConnection);
                Assert.Contains("Dependencies Not Yet Published", notScanned);
                // The page HTML-encodes the quotes around the build name.
                Assert.Contains("The build &quot;proj 2.0&quot; was not found", notOnServer);
                Assert.Contains("This Build is Noncompliant", scanned);
                Assert.Contains("1 noncompliant package", scanned);
                Assert.Contains("Good.Lib 2.0.0", scanned);
                // left-pad's version ends in "-beta", so it is flagged as a prerelease version.
                Assert.Contains("Prerelease Version", scanned);
            }
            finally
            {
                DB.Credentials_DeleteCredential(proGet);
            }
        }

        [Fact]
        public async Task ChangingTheStatusRejectsOrDeploysABuildAndTheBlankChoiceChangesNothing()
        {
            var app = CreateApplication("Build Pages Status");
            var first = await CreateBuildAsync(app);
            var second = await CreateBuildAsync(app);
            using var client = host.CreateBehindLicenceCheckClient();

            await PostAsync(client, EditBuildStatusPage.BuildUrl(first), "Change Status", "Rejected");
            await PostAsync(client, EditBuildStatusPage.BuildUrl(second), "Change Status", "Deployed");
            // A blank status is posted through PostFormAsync so its status code can be checked;
            // the second build keeps "Deployed".
            var blank = await PostFormAsync(client, EditBuildStatusPage.BuildUrl(second), "Change Status", "");

            Assert.Equal("Rejected", DB.Builds_GetBuildById(first).BuildStatus_Name);
            Assert.Equal("Deployed", DB.Builds_GetBuildById(second).BuildStatus_Name);
            Assert.Equal(System.Net.HttpStatusCode.OK, blank.StatusCode);
        }

        [Fact]
        public async Task RejectingKeepsTheNoteAndABlankNoteIsNone()
        {
            var app = CreateApplication("Build Pages Reject");
            var first = await CreateBuildAsync(app);
            var second = await CreateBuildAsync(app);
            using var client = host.CreateBehindLicenceCheckClient();

            await PostAsync(client, RejectBuildPage.BuildUrl(first), "Reject Build", "fails its tests");
            // A note of only spaces counts as no note.
            await PostAsync(client, RejectBuildPage.BuildUrl(second), "Reject Build", "  ");

            Assert.Equal(("Rejected", "fails its tests"), (DB.Builds_GetBuildById(first).BuildStatus_Name, DB.Builds_GetBuildById(first).Rejection_Notes));
            Assert.Equal(("Rejected", null), (DB.Builds_GetBuildById(second).BuildStatus_Name, DB.Builds_GetBuildById(second).Rejection_Notes));
        }

        [Fact]
        public async Task PurgingRemovesOneBuildAndLeavesTheOther()
        {
            var app = CreateApplication("Build Pages Purge");
            var first = await CreateBuildAsync(app);
            var second = await CreateBuildAsync(app);
            using var client = host.CreateBehindLicenceCheckClient();

            var closed = await PostAsync(client, PurgeBuildPage.BuildUrl(first), "Purge Build");

            // The response points to the application's overview, where the window goes once the
            // build is purged.
            Assert.Contains("/applications/" + app.Id + "/overview", closed);
            Assert.Null(DB.Builds_GetBuildById(first));
            Assert.NotNull(DB.Builds_GetBuildById(second));
        }

        /// <summary>
        /// Lists variables sorted by name as Name=Value, decoding the stored bytes as UTF-8 and
        /// marking sensitive ones with "*", for example "Colour=blue,Size=large*".
        /// </summary>
        private static string Values(System.Collections.Generic.IEnumerable<Privobex.BuildMaster.Data.Tables.BuildVariables> variables)
            => string.Join(",", variables.OrderBy(v => v.Variable_Name).Select(v => v.Variable_Name + "=" + Encoding.UTF8.GetString(v.Variable_Value) + (v.Sensitive_Indicator ? "*" : "")));

        [Fact]
        public async Task BuildVariablesAreSavedOneByOneReplacedInBulkAndDeletedOnTheOverviewAndBadJsonIsRefused()
        {
            var app = CreateApplication("Build Pages Variables");
            var build = await CreateBuildAsync(app);
            using var client = host.CreateBehindLicenceCheckClient();

            await PostAsync(client, CreateOrEditBuildVariablePage.BuildUrl(build), "Save Variable", "Colour", "blue", "");
            // The third value "checked" marks Size as sensitive.
            await PostAsync(client, CreateOrEditBuildVariablePage.BuildUrl(build), "Save Variable", "Size", "large", "checked");
            var single = Values(DB.Variables_GetBuildVariables(build));
            // The JSON replaces the whole set: Colour becomes green, Shape is added and Size,
            // absent from it, is removed.
            await PostAsync(client, EditJsonBuildVariablesPage.BuildUrl(build), "Save", "{\"Colour\": \"green\", \"Shape\": \"round\"}");
            var bad = await PostAsync(client, EditJsonBuildVariablesPage.BuildUrl(build), "Save", "{not json");
            // Calls the overview's delete handler for Shape directly, as its delete button does,
            // leaving only Colour.
            await client.PostAsync("/0x44/BuildMaster.WebApplication/Privobex.BuildMaster.Web.WebApplication.Pages.Builds.BuildOverviewPage+BuildVariables2/DeleteBuildVariable?buildId=" + build + "&variableName=Shape", null);

            Assert.Equal("Colour=blue,Size=large*", single);
            Assert.Equal("Colour=green", Values(DB.Variables_GetBuildVariables(build)));
            Assert.Contains("There was an error saving the variables JSON", bad);
        }

        /// <summary>The JSON build variables page, which saves the build's variables, is refused to a user who may view the build but not manage it.</summary>
        [Fact]
        public async Task TheJsonBuildVariablesPageIsRefusedWhereManagingBuildsIsDenied()
        {
            var app = CreateApplication("Build Pages Variables Denied");
            var build = await CreateBuildAsync(app);
            // Signed in as an administrator so the denial below applies to a real user.
            using var client = await host.SignInAdministratorAsync();

            // The GET is repeated through ScriptPagesTests.DeniedToAdministratorsAsync with the
            // Builds_ManageBuild task for this application.
            var response = await ScriptPagesTests.DeniedToAdministratorsAsync(Privobex.Security.BuildMasterSecuredTask.Builds_ManageBuild, app.Id, null, () => client.GetAsync(EditJsonBuildVariablesPage.BuildUrl(build)));

            Assert.Equal(System.Net.HttpStatusCode.Forbidden, response.StatusCode);
        }

        [Fact]
        public async Task ThePipelinesBuildVariablePromptIsSavedAndRequired()
        {
            // "Ticket" is a required template variable used at build time, so the build's prompt
            // page asks for it.
            var app = CreateApplication("Build Pages Prompts", "Sequential", new TemplateVariable { Name = "Ticket", Usage = TemplateVariableUsage.Build, Required = true });
            var build = await CreateBuildAsync(app);
            using var client = host.CreateBehindLicenceCheckClient();

            // An empty value for the required prompt is refused with "Required".
            var empty = await PostAsync(client, "/builds/variables/edit-by-template?BuildId=" + build, "Save Variables", "");
            await PostAsync(client, "/builds/variables/edit-by-template?BuildId=" + build, "Save Variables", "T-1");

            Assert.Contains("Required", empty);
            Assert.Equal("Ticket=T-1", Values(DB.Variables_GetBuildVariables(build)));
        }

        [Fact]
        public async Task ReleaseVariablesAreSavedOneByOneThenReplacedInBulk()
        {
            var app = CreateApplication("Build Pages Release Variables");
            Privobex.BuildMaster.API.Releases.CreateRelease(app.Id, "Standard", "1.0");
            var release = DB.Releases_GetReleaseSlim(app.Id, "1.0").Release_Id;
            using var client = host.CreateBehindLicenceCheckClient();

            // The third value is left blank, so neither variable is sensitive.
            await PostAsync(client, CreateOrEditReleaseVariablePage.BuildUrl(release), "Save Variable", "Colour", "blue", "");
            await PostAsync(client, CreateOrEditReleaseVariablePage.BuildUrl(release), "Save Variable", "Size", "large", "");
            var single = string.Join(",", DB.Variables_GetReleaseVariables(release).Select(v => v.Variable_Name).Order());
            // The JSON holds only Colour, so the bulk save removes Size and changes Colour to
            // green.
            await PostAsync(client, EditJsonReleaseVariablesPage.BuildUrl(release), "Save", "{\"Colour\": \"green\"}");

            Assert.Equal("Colour,Size", single);
            Assert.Equal("Colour=green", string.Join(",", DB.Variables_GetReleaseVariables(release).Select(v => v.Variable_Name + "=" + Encoding.UTF8.GetString(v.Variable_Value))));
        }
    }
}
