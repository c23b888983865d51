using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.GeneralExecutions;
using Privobex.Serialization;
using Xunit;

namespace BuildMaster.WebApplication.Tests
{
    /// <summary>The application pages behind the licence check: browsing, cloning, backing up and restoring.</summary>
    [Collection("WebApplication")]
    public sealed class ApplicationPagesTests(TestHost host)
    {
        [Fact]
        public async Task BrowsingListsActiveApplicationsAndTheInactiveTabTheDeactivatedOnes()
        {
            await DB.Applications_CreateApplicationAsync("Browse One", null, null);
            var two = (await DB.Applications_CreateApplicationAsync("Browse Two", null, null, modifiedByUserName: "Admin")).Value;
            DB.Applications_DeactivateApplication(two);
            ApplicationCache.Invalidate();
            using var client = host.CreateBehindLicenceCheckClient();

            var all = await client.GetStringAsync("/all-applications");
            var inactive = await client.GetStringAsync("/all-applications/inactive");

            Assert.Contains("Browse One", all);
            Assert.DoesNotContain("Browse Two", all);
            Assert.Contains("Browse Two", inactive);
            Assert.DoesNotContain("Browse One", inactive);
        }

        [Fact]
        public async Task CloningQueuesAnExecutionThatCopiesTheApplicationAndATakenNameIsRefused()
        {
            var source = (await DB.Applications_CreateApplicationAsync("Clone Source", null, null)).Value;
            await DB.Applications_CreateApplicationAsync("Clone Taken", null, null);
            ApplicationCache.Invalidate();
            using var client = host.CreateBehindLicenceCheckClient();

            var refused = await PostFormAsync(client, "/administration/applications/clone", "Clone Application", source.ToString(), "Clone Taken");
            Assert.DoesNotContain(await QueuedAsync("Clone Application"), m => m.Execution_Configuration.Contains("Clone Taken"));
            await PostFormAsync(client, "/administration/applications/clone", "Clone Application", source.ToString(), "Clone Copy");
            await RunQueuedAsync("Clone Application");

            Assert.NotNull(await DB.Applications_GetApplicationAsync(applicationName: "Clone Copy"));
        }

        [Fact]
        public async Task BackupThenRestoreOverTheSameNameIsRefusedAndRestoringUnderANewNameCreatesIt()
        {
            var source = new Privobex.Extensions.PackageSources.UniversalPackageSource { FeedUrl = System.IO.Path.Combine(host.Database.DataDirectory, "backups") };
            var sourceId = DB.SecureResources_CreateOrUpdateSecureResource("Backups", null, null, "G", source.SerializeToPersistedObjectXml()).Value.ToString();
            await DB.Applications_CreateApplicationAsync("Bravo", null, null, applicationDescription: "backed up");
            ApplicationCache.Invalidate();
            using var client = host.CreateBehindLicenceCheckClient();

            await PostFormAsync(client, "/backup-all-applications", "Backup Applications", sourceId);
            await RunQueuedAsync("Backup Application");
            var refused = await (await PostFormAsync(client, "/restore-application", "Restore", sourceId, "Bravo", "", "checked", "None")).Content.ReadAsStringAsync();
            await PostFormAsync(client, "/restore-application", "Restore", sourceId, "Bravo", "", "checked", "RenameRestored");
            await RunQueuedAsync("Restore Application");

            Assert.Contains("application already exists and overwrite behavior is set to default", refused);
            Assert.Equal("backed up", (await DB.Applications_GetApplicationAsync(applicationName: "Bravo (2)")).Application_Description);
        }

        [Fact]
        public async Task ApplyingATemplateWritesItsItemsIntoTheApplicationAndNoChoiceAppliesNothing()
        {
            var folder = System.IO.Path.Combine(host.Database.DataDirectory, "templates");
            var source = new Privobex.Extensions.PackageSources.UniversalPackageSource { FeedUrl = folder };
            DB.SecureResources_CreateOrUpdateSecureResource("Templates", null, null, "G", source.SerializeToPersistedObjectXml());
            WriteTemplate(folder, new Privobex.BuildMaster.Applications.ImportExport.ApplicationPackage
            {
                Name = "Web Template",
                RaftItems = [(Privobex.Extensibility.RaftRepositories.RaftItemType.OtterScript, "Build", "Log-Information built;")]
            });
            var target = (await DB.Applications_CreateApplicationAsync("Template Target", null, null)).Value;
            ApplicationCache.Invalidate();
            using var client = host.CreateBehindLicenceCheckClient();

            await PostFormAsync(client, "/apply-template?applicationId=" + target, "Apply Template", "");
            Assert.Empty(await QueuedAsync("Apply Application Template"));
            await PostFormAsync(client, "/apply-template?applicationId=" + target, "Apply Template", "web-template:2.0.1");
            await RunQueuedAsync("Apply Application Template");

            Assert.Equal("Log-Information built;", Privobex.BuildMaster.Rafts.RaftItems.GetItem(Privobex.Extensibility.RaftRepositories.RaftItemType.OtterScript, target, "Build").Item.ReadAllText());
        }

        /// <summary>Writes the application package into the folder as a template (tagged "template") at version 2.0.1.</summary>
        private static void WriteTemplate(string folder, Privobex.BuildMaster.Applications.ImportExport.ApplicationPackage package)
        {
            System.IO.Directory.CreateDirectory(folder);
            using var file = System.IO.File.Create(System.IO.Path.Combine(folder, "web-template.upack"));
            package.Write(file, "web-template", Privobex.UPack.UniversalPackageVersion.Parse("2.0.1"));
            file.Position = 0;
            using var zip = new System.IO.Compression.ZipArchive(file, System.IO.Compression.ZipArchiveMode.Update);
            zip.GetEntry("upack.json").Delete();
            using var writer = new System.IO.StreamWriter(zip.CreateEntry("upack.json").Open());
            writer.Write("{\"name\":\"web-template\",\"version\":\"2.0.1\",\"title\":\"Web Template\",\"tags\":[\"template\"]}");
        }

        [Fact]
        public async Task GroupsAreCreatedAndListedAndAGroupWithoutANameIsRefused()
        {
            using var client = host.CreateBehindLicenceCheckClient();

            await PostFormAsync(client, "/administration/applications/groups/edit", "Create Group", "", "no name", "");
            await PostFormAsync(client, "/administration/applications/groups/edit", "Create Group", "Web Group", "web things", "");
            var parent = DB.ApplicationGroups_GetApplicationGroups().Single(g => g.ApplicationGroup_Name == "Web Group").ApplicationGroup_Id;
            await PostFormAsync(client, "/administration/applications/groups/edit", "Create Group", "Web Child", "", parent.ToString());

            Assert.DoesNotContain(DB.ApplicationGroups_GetApplicationGroups(), g => g.ApplicationGroup_Description == "no name");
            Assert.Equal(parent, DB.ApplicationGroups_GetApplicationGroups().Single(g => g.ApplicationGroup_Name == "Web Child").Parent_ApplicationGroup_Id);
            var list = await client.GetStringAsync("/administration/applications/groups");
            Assert.Contains("Web Group", list);
            Assert.Contains("Web Child", list);
        }

        [Fact]
        public async Task TheCalendarDrawsItsGridWithTheScriptThatItsEntryPointNames()
        {
            DB.Calendars26_CreateOrUpdateCalendar("Release Days", null, null);
            var id = DB.Calendars26_GetCalendars().Single(c => c.Calendar_Name == "Release Days").Calendar_Id;
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync("/calendar26?CalendarId=" + id);
            var script = await client.GetStringAsync(Regex.Match(page, "src=\"(/Pages/Calendars26/CalendarOverview26Page.cs.js[^\"]*)\"").Groups[1].Value);

            Assert.Contains("<table class=\"calendar\"", page);
            Assert.Contains("CalendarOverview2Page.Init(", page);
            Assert.Contains("var CalendarOverview2Page", script);
        }

        [Fact]
        public async Task ReleasesAreResequencedByTheDragScriptThatThePageNames()
        {
            var app = new DB.Context().Applications_CreateApplication("Resequence App", "MajorMinor", "Sequential").Value;
            ApplicationCache.Invalidate();
            Privobex.BuildMaster.Rafts.RaftItems.WriteItem(Privobex.Extensibility.RaftRepositories.RaftItemType.Pipeline, new ApplicationId(app), "Rel", new Privobex.BuildMaster.Pipelines.Pipeline().ToJson());
            Privobex.BuildMaster.Pipelines.PipelineCache.InvalidateAll();
            Privobex.BuildMaster.API.Releases.CreateRelease(app, "Rel", "1.0");
            Privobex.BuildMaster.API.Releases.CreateRelease(app, "Rel", "1.1");
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync("/applications/" + app + "/releases/resequence");
            var script = await client.GetAsync(Regex.Match(page, "src=\"([^\"]*inedobm_sortableex.js)\"").Groups[1].Value);
            var url = Regex.Match(page, "inedobm_sortableex\\('([^']+)'").Groups[1].Value;
            await client.PostAsync(url, new FormUrlEncodedContent(new Dictionary<string, string> { ["applicationId"] = app.ToString(), ["id"] = "1.1", ["swappedId"] = "1.0", ["idx"] = "1" }));

            Assert.Contains("$.fn.inedobm_sortableex", await script.Content.ReadAsStringAsync());
            Assert.Equal(["1.0", "1.1"], DB.Releases_GetReleases(app, null, null, null).OrderByDescending(r => r.Release_Sequence).Select(r => r.Release_Number));
        }

        [Fact]
        public async Task ABuildsTestsTabOfAnApplicationWithoutASlugOpensThatBuildsTests()
        {
            var app = new DB.Context().Applications_CreateApplication("No Slug App", "MajorMinor", "Sequential").Value;
            ApplicationCache.Invalidate();
            var build = await Privobex.BuildMaster.DataModels.BuildModel.CreateAdHocBuildAsync(app, null, null, null);
            using var client = host.CreateBehindLicenceCheckClient();

            var tab = await client.GetStringAsync($"/applications/{app}/builds/unit-tests?buildId={build.BuildId}");

            Assert.Contains("No unit tests were run for this build.", tab);
        }

        [Fact]
        public async Task AnApplicationNamedWithADigitFirstIsReachedByTheSlugItIsGiven()
        {
            using var client = host.CreateBehindLicenceCheckClient();

            await PostFormAsync(client, "/administration/applications/create-blank", "Create", "2nd Storefront", "", "checked", "checked");
            ApplicationCache.Invalidate();
            var slug = ApplicationCache.GetApplication("2nd Storefront").ApplicationConfiguration.Slug;

            Assert.Contains("2nd Storefront", await client.GetStringAsync($"/applications/{slug}/overview"));
        }

        [Fact]
        public async Task ACloneDoesNotTakeTheSlugOfItsSource()
        {
            using var client = host.CreateBehindLicenceCheckClient();
            await PostFormAsync(client, "/administration/applications/create-blank", "Create", "Slug Source", "", "checked", "checked");
            ApplicationCache.Invalidate();
            var source = ApplicationCache.GetApplication("Slug Source");

            await PostFormAsync(client, "/administration/applications/clone", "Clone Application", source.Application_Id.ToString(), "Slug Copy");
            await RunQueuedAsync("Clone Application");
            ApplicationCache.Invalidate();

            Assert.Equal("slug-copy", ApplicationCache.GetApplication("Slug Copy").ApplicationConfiguration.Slug);
        }

        [Fact]
        public async Task AReleaseSchemeChosenOnTheFeaturesPageNumbersTheNextRelease()
        {
            var app = new ApplicationId(new DB.Context().Applications_CreateApplication("Scheme App", "MajorMinor", "Sequential").Value);
            using var client = host.CreateBehindLicenceCheckClient();
            var features = Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Settings.EditApplicationFeaturesPage.BuildUrl(app);
            var page = await client.GetStringAsync(features);
            var scheme = Regex.Match(page, "<select name=\"([^\"]+)\"[^>]*>(?:(?!</select>).)*value=\"MajorMinorRevision\"", RegexOptions.Singleline).Groups[1].Value;

            await client.PostAsync(features, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                [scheme] = "MajorMinorRevision",
                ["__AhEventTarget"] = Regex.Match(page, "<a [^>]*name=\"([^\"]+)\"[^>]*>Save</a>").Groups[1].Value,
                ["__AhCsrf"] = Regex.Match(page, "name=\"__AhCsrf\" value=\"([^\"]+)\"").Groups[1].Value
            }));

            Assert.Equal("MajorMinorRevision", DB.Applications_GetApplication(app.Id).ReleaseNumber_Scheme_Name);
            Assert.Contains("value=\"1.0.0\"", await client.GetStringAsync(Privobex.BuildMaster.Web.WebApplication.Pages.Releases.CreateReleasePage.BuildUrl(app)));
        }

        [Fact]
        public async Task IssuesAreCreatedInTheChosenReleaseOrUnassigned()
        {
            var config = new Privobex.BuildMaster.Applications.ApplicationConfiguration { AllowBuildMasterIssues = true, Slug = "issue-app" };
            var app = new DB.Context().Applications_CreateApplication("Issue App", "MajorMinor", "Sequential", taskConfigurationXml: config.SerializeToPersistedObjectXml()).Value;
            ApplicationCache.Invalidate();
            DB.Releases_CreateOrUpdateRelease(app, "1.0", "Main", null);
            using var client = host.CreateBehindLicenceCheckClient();

            await PostFormAsync(client, "/applications/issue-app/issues/edit", "Create Issue", "1.0", "Bug", "Login fails", "");
            await PostFormAsync(client, "/applications/issue-app/issues/edit", "Create Issue", "", "Task", "Tidy up", "");

            Assert.Equal(["Login fails@1.0", "Tidy up@"], DB.Issues_GetIssues(app).Select(i => i.Title_Text + "@" + i.Release_Number).Order());
        }

        [Fact]
        public async Task AChangeScriptNameIsRefusedOnlyWhereItsReleaseHasItAlready()
        {
            var app = new DB.Context().Applications_CreateApplication("Script Names App", "MajorMinor", "Sequential").Value;
            ApplicationCache.Invalidate();
            DB.Releases_CreateOrUpdateRelease(app, "1.0", "Main", null);
            DB.Releases_CreateOrUpdateRelease(app, "1.1", "Main", null);
            using var client = host.CreateBehindLicenceCheckClient();
            var url = "/change-scripts/edit?ApplicationId=" + app;

            await PostFormAsync(client, url, "Save Change Script", "1.0", "", "01 init", "SELECT 1;");
            await PostFormAsync(client, url, "Save Change Script", "1.1", "", "01 init", "SELECT 2;");
            await PostFormAsync(client, url, "Save Change Script", "1.0", "", "01 INIT", "SELECT 3;");

            Assert.Equal(["1.0:SELECT 1;", "1.1:SELECT 2;"], DB.DatabaseChangeScripts_GetChangeScripts(app).Select(c => c.Release_Number + ":" + c.Script_Text).Order());
        }

        /// <summary>Loads the page, fills its text, password and checkbox inputs and its selects in order, and presses the link <paramref name="button"/>.</summary>
        internal static async Task<HttpResponseMessage> PostFormAsync(HttpClient client, string url, string button, params string[] values)
        {
            var page = await client.GetStringAsync(url);
            var names = Regex.Matches(page, "<(?:input type=\"(?:text|password|checkbox)\"|select|textarea) [^>]*name=\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToList();
            var fields = names.Zip(values).ToDictionary(p => p.First, p => p.Second);
            fields["__AhEventTarget"] = Regex.Match(page, "<a [^>]*name=\"([^\"]+)\"[^>]*>" + Regex.Escape(button) + "</a>").Groups[1].Value;
            var token = Regex.Match(page, "name=\"__AhCsrf\" value=\"([^\"]+)\"");
            if (token.Success)
                fields["__AhCsrf"] = token.Groups[1].Value;
            return await client.PostAsync(url, new FormUrlEncodedContent(fields));
        }

        /// <summary>Runs the manual executions of the type that pages queued and the service has not run, as its dispatcher would.</summary>
        internal static async Task RunQueuedAsync(string executionType)
        {
            foreach (var m in await QueuedAsync(executionType))
            {
                using var log = ScopedExecutionLog.Create(m.Execution_Id);
                await m.Execution_Configuration.DeserializeFromPersistedObjectXml<GeneralExecution>(true).ExecuteAsync(new Context(m.Execution_Id, log));
                await log.CompleteAllAsync();
                DB.Executions_CompleteExecution(m.Execution_Id, "S");
            }
        }

        /// <summary>The manual executions of the type waiting to run.</summary>
        internal static async Task<List<Privobex.BuildMaster.Data.Tables.ManualExecutions_Extended>> QueuedAsync(string executionType) =>
            (await DB.Executions_GetExecutionsToExecuteOrCancelAsync(null))
                .Select(e => DB.Executions_GetManualExecution(e.Execution_Id))
                .Where(m => m != null && m.ExecutionType_Name == executionType)
                .ToList();

        private sealed class Context(int executionId, ScopedExecutionLog log) : IGeneralExecutionContext
        {
            public int ExecutionId { get; } = executionId;
            public CancellationToken CancellationToken => default;
            public ScopedExecutionLog Log { get; } = log;
        }
    }
}
