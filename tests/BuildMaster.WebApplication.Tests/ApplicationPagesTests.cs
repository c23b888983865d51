/*
 * Exercises the application, template, calendar, script and wizard pages end to end through an
 * HTTP client from the shared test host, seeding data straight into the database and asserting on
 * returned HTML or on stored rows. Form posts go through PostFormAsync, which scrapes the page for
 * its field names, the event-target link and the CSRF token, so each test's values must follow the
 * page's field order. Pages that queue manual executions do not run them here; RunQueuedAsync
 * finds them through QueuedAsync and runs them inline with the nested Context. After writing
 * applications directly, tests clear ApplicationCache so pages read the new rows. TestRaft keeps
 * static counters that every instance shares.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Extensibility.ResourceMonitors;
using Privobex.BuildMaster.GeneralExecutions;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Serialization;
using Xunit;

namespace BuildMaster.WebApplication.Tests
{
    /// <summary>The application pages behind the licence check: browsing, cloning, backing up and restoring.</summary>
    [Collection("WebApplication")]
    public sealed class ApplicationPagesTests(TestHost host)
    {
        /// <summary>
        /// Each name is checked as both present and absent, so a page that ignored the active or
        /// inactive filter would fail one of the four assertions.
        /// </summary>
        [Fact]
        public async Task BrowsingListsActiveApplicationsAndTheInactiveTabTheDeactivatedOnes()
        {
            await DB.Applications_CreateApplicationAsync("Browse One", null, null);
            // Only the second application's id is kept, because that is the one to deactivate; the
            // first only has to exist.
            var two = (await DB.Applications_CreateApplicationAsync("Browse Two", null, null, modifiedByUserName: "Admin")).Value;
            DB.Applications_DeactivateApplication(two);
            // Cleared after the direct database writes so the list pages read the new and the
            // deactivated application instead of a cached list.
            ApplicationCache.Invalidate();
            using var client = host.CreateBehindLicenceCheckClient();

            var all = await client.GetStringAsync("/all-applications");
            var inactive = await client.GetStringAsync("/all-applications/inactive");

            Assert.Contains("Browse One", all);
            Assert.DoesNotContain("Browse Two", all);
            Assert.Contains("Browse Two", inactive);
            Assert.DoesNotContain("Browse One", inactive);
        }

        /// <summary>The header's application navigator lists an application that the user may view though not manage its builds, and not one that the user may not view.</summary>
        [Fact]
        public async Task TheHeaderNavigatorListsTheApplicationsThatTheUserMayView()
        {
            var app = (await DB.Applications_CreateApplicationAsync("Navigator Viewed", null, null)).Value;
            ApplicationCache.Invalidate();
            using var client = host.CreateBehindLicenceCheckClient();
            // The address of the header control's AJAX search method is built from the control's
            // full type name; the search term matches the seeded application's name.
            var search = $"/0x44/BuildMaster.WebApplication/{typeof(Privobex.BuildMaster.Web.WebApplication.Controls.HeaderApplicationTab).FullName}/GetApplications?searchTerm=Navigator";

            // The response is read inside the delegate, so the request is made while the given
            // task is withheld for this application; withholding build management should still
            // list it, while withholding viewing should hide it.
            var viewed = await ScriptPagesTests.DeniedToAdministratorsAsync(Privobex.Security.BuildMasterSecuredTask.Builds_ManageBuild, app, null, async () => await (await client.PostAsync(search, null)).Content.ReadAsStringAsync());
            var hidden = await ScriptPagesTests.DeniedToAdministratorsAsync(Privobex.Security.BuildMasterSecuredTask.Applications_ViewApplication, app, null, async () => await (await client.PostAsync(search, null)).Content.ReadAsStringAsync());

            Assert.Contains("Navigator Viewed", viewed);
            Assert.DoesNotContain("Navigator Viewed", hidden);
        }

        /// <summary>
        /// A taken target name is checked through the queue rather than the response: no pending
        /// clone may mention that name, and only the clone with a fresh name is run.
        /// </summary>
        [Fact]
        public async Task CloningQueuesAnExecutionThatCopiesTheApplicationAndATakenNameIsRefused()
        {
            var source = (await DB.Applications_CreateApplicationAsync("Clone Source", null, null)).Value;
            await DB.Applications_CreateApplicationAsync("Clone Taken", null, null);
            ApplicationCache.Invalidate();
            using var client = host.CreateBehindLicenceCheckClient();

            // The values fill the clone form in its field order: the source application's id, then
            // the new name.
            var refused = await PostFormAsync(client, "/administration/applications/clone", "Clone Application", source.ToString(), "Clone Taken");
            // A clone execution queued for the taken name would carry that name in its serialized
            // configuration, so its absence shows the page refused before queuing.
            Assert.DoesNotContain(await QueuedAsync("Clone Application"), m => m.Execution_Configuration.Contains("Clone Taken"));
            await PostFormAsync(client, "/administration/applications/clone", "Clone Application", source.ToString(), "Clone Copy");
            // The copy exists only after the queued execution runs, so the database check has to
            // come after this call.
            await RunQueuedAsync("Clone Application");

            Assert.NotNull(await DB.Applications_GetApplicationAsync(applicationName: "Clone Copy"));
        }

        [Fact]
        public async Task BackupThenRestoreOverTheSameNameIsRefusedAndRestoringUnderANewNameCreatesIt()
        {
            // The backup destination is a folder feed under the test database's data directory,
            // registered as a secure resource in the same way UseTemplatesSource registers its
            // feed; its id is what the backup and restore forms post as the source.
            var source = new Privobex.Extensions.PackageSources.UniversalPackageSource { FeedUrl = System.IO.Path.Combine(host.Database.DataDirectory, "backups") };
            var sourceId = DB.SecureResources_CreateOrUpdateSecureResource("Backups", null, null, "G", source.SerializeToPersistedObjectXml()).Value.ToString();
            await DB.Applications_CreateApplicationAsync("Bravo", null, null, applicationDescription: "backed up");
            ApplicationCache.Invalidate();
            using var client = host.CreateBehindLicenceCheckClient();

            // Backing up all applications queues executions of type "Backup Application", and
            // RunQueuedAsync runs every one of them, including those for applications made by
            // other tests.
            await PostFormAsync(client, "/backup-all-applications", "Backup Applications", sourceId);
            await RunQueuedAsync("Backup Application");
            // The values follow the restore form's field order: source, application name, an empty
            // field, a checked box, then the overwrite behavior; with "None" the existing "Bravo"
            // makes the page refuse with a message.
            var refused = await (await PostFormAsync(client, "/restore-application", "Restore", sourceId, "Bravo", "", "checked", "None")).Content.ReadAsStringAsync();
            // "RenameRestored" lets the restore go ahead under another name; the assertion below
            // shows the result as "Bravo (2)" with the description taken from the backup.
            await PostFormAsync(client, "/restore-application", "Restore", sourceId, "Bravo", "", "checked", "RenameRestored");
            await RunQueuedAsync("Restore Application");

            Assert.Contains("application already exists and overwrite behavior is set to default", refused);
            Assert.Equal("backed up", (await DB.Applications_GetApplicationAsync(applicationName: "Bravo (2)")).Application_Description);
        }

        [Fact]
        public async Task TheRestorePagesPickersSuggestTheNamesAndVersionsOfTheSourceInTheFormThatTheirScriptPosts()
        {
            // Builds a folder feed of two minimal packages that hold only a manifest, so the
            // pickers have one package name with two versions to suggest.
            var folder = System.IO.Path.Combine(host.Database.DataDirectory, "picker-feed");
            System.IO.Directory.CreateDirectory(folder);
            foreach (var version in new[] { "1.0.0", "1.1.0" })
            {
                // Each archive is named name-version.upack and is closed before the next loop
                // pass, so the feed reads complete files.
                using var zip = System.IO.Compression.ZipFile.Open(System.IO.Path.Combine(folder, "widget-" + version + ".upack"), System.IO.Compression.ZipArchiveMode.Create);
                using var writer = new System.IO.StreamWriter(zip.CreateEntry("upack.json").Open());
                writer.Write("{\"group\":\"acme\",\"name\":\"widget\",\"version\":\"" + version + "\"}");
            }
            // The feed is registered as a secure resource whose id is posted as the chosen source
            // in each suggest request.
            var sourceId = DB.SecureResources_CreateOrUpdateSecureResource("Picker Feed", null, null, "G", new Privobex.Extensions.PackageSources.UniversalPackageSource { FeedUrl = folder }.SerializeToPersistedObjectXml()).Value.ToString();
            using var client = host.CreateBehindLicenceCheckClient();
            var page = await client.GetStringAsync("/restore-application");
            // The page's first select is taken to be the source picker; its field name becomes the
            // form key that carries the source id.
            var source = Regex.Match(page, "<select [^>]*name=\"([^\"]+)\"").Groups[1].Value;
            // Every input with an autocomplete attribute is collected in page order with its field
            // name and its HTML-decoded suggest URL; the first is the package name box and the
            // second the version box.
            var boxes = Regex.Matches(page, "<input [^>]*data-ah-autocomplete[^>]*>").Select(m => (Name: Regex.Match(m.Value, "name=\"([^\"]+)\"").Groups[1].Value, Url: System.Net.WebUtility.HtmlDecode(Regex.Match(m.Value, "data-ah-autocomplete=\"([^\"]+)\"").Groups[1].Value))).ToList();
            // as ah.js asks: the typed term in the query string, the page's form posted
            async Task<string> SuggestAsync(string url, string term, Dictionary<string, string> form) =>
                await (await client.PostAsync(url + (url.Contains('?') ? "&" : "?") + "term=" + term, new FormUrlEncodedContent(form))).Content.ReadAsStringAsync();

            // The term "wid" is sent with the source selected, so the only match is the seeded
            // package, returned in group/name form.
            var names = await SuggestAsync(boxes[0].Url, "wid", new() { [source] = sourceId });
            // The version box's suggestions depend on the name field already posted in the form;
            // with an empty term both versions come back.
            var versions = await SuggestAsync(boxes[1].Url, "", new() { [source] = sourceId, [boxes[0].Name] = "acme/widget" });

            Assert.Equal("[\"acme/widget\"]", names);
            // The expected order puts the newer version first, so the picker sorts versions
            // descending rather than by file order.
            Assert.Equal("[\"1.1.0\",\"1.0.0\"]", versions);
        }

        [Fact]
        public async Task TheTriggersTabListsTheApplicationsGitMonitorAndScheduledJobAndRunsTheMonitorNow()
        {
            var app = (await DB.Applications_CreateApplicationAsync("Triggered", null, null)).Value;
            ApplicationCache.Invalidate();
            // The Git repository is a secure resource owned by the application, which the Git
            // monitor below watches.
            var repository = DB.SecureResources_CreateOrUpdateSecureResource("triggered-repo", null, app, "R", new Privobex.Extensions.Git.GenericGitRepository { RepositoryUrl = "/triggered.git" }.SerializeToPersistedObjectXml()).Value;
            // Two monitors are stored: a Git monitor that builds with the "Rel" pipeline and a
            // cron-scheduled job that runs a custom script on a server; both must be listed, but
            // only one offers a run-now link.
            var monitor = (await DB.ResourceMonitors_CreateOrUpdateResourceMonitorAsync(new GitRepositoryMonitor().SerializeToPersistedObjectXml(),
                new ResourceMonitorTrigger { TriggerAction = TriggerAction.DoBuildWithPipeline, PipelineFilter = "Rel" }.SerializeToPersistedObjectXml(), app, repository, Privobex.Data.YNIndicator.No, null)).Value;
            await DB.ResourceMonitors_CreateOrUpdateResourceMonitorAsync(new ScheduledJobMonitor { CronExpression = "0 0 12 * * ?" }.SerializeToPersistedObjectXml(),
                new ResourceMonitorTrigger { TriggerAction = TriggerAction.DoCustomScript, ScriptName = "nightly", ServerName = "localhost" }.SerializeToPersistedObjectXml(), app, null, Privobex.Data.YNIndicator.No, null);
            using var client = host.CreateBehindLicenceCheckClient();
            // The listener records the runners the service is asked to run, which is how the
            // run-now post is observed.
            using var service = new DeploymentAndExecutionPagesTests.ServiceListener();

            // Decoded once so both the described triggers and the quoted run-now URL can be
            // matched as plain text.
            var page = System.Net.WebUtility.HtmlDecode(await client.GetStringAsync(Privobex.BuildMaster.Web.WebApplication.Pages.Applications.ApplicationAutomaticBuildTriggersPage.BuildUrl(app)));
            // Single fails on zero or several matches, so the page must offer exactly one run-now
            // link; the second group captures the monitor id from its query string.
            var runNow = Regex.Matches(page, "\"(/0x44/[^\"]+RefreshResourceMonitor\\?resourceMonitorId=(\\d+))\"").Single();
            await client.PostAsync(runNow.Groups[1].Value, null);

            Assert.Contains("Git Repository Monitor (triggered-repo)", page);
            Assert.Contains("Execute script nightly on localhost", page);
            // The captured id must be the Git monitor's, not the scheduled job's.
            Assert.Equal(monitor.ToString(), runNow.Groups[2].Value);
            // One run-now post must produce exactly one "Resource Monitor" run.
            Assert.Equal(["Resource Monitor"], service.Runners);
        }

        [Fact]
        public async Task ApplyingATemplateWritesItsItemsIntoTheApplicationAndNoChoiceAppliesNothing()
        {
            // The templates live in a folder that becomes the Templates source, so the apply page
            // can list them without a feed server.
            var folder = System.IO.Path.Combine(host.Database.DataDirectory, "templates");
            UseTemplatesSource(folder);
            // The package carries one script item; after applying it must be readable from the
            // target application under the same type and name.
            WriteTemplate(folder, new Privobex.BuildMaster.Applications.ImportExport.ApplicationPackage
            {
                Name = "Web Template",
                RaftItems = [(Privobex.Extensibility.RaftRepositories.RaftItemType.OtterScript, "Build", "Log-Information built;")]
            });
            var target = (await DB.Applications_CreateApplicationAsync("Template Target", null, null)).Value;
            ApplicationCache.Invalidate();
            using var client = host.CreateBehindLicenceCheckClient();

            // An empty template choice must queue no apply execution, which the next line checks.
            await PostFormAsync(client, "/apply-template?applicationId=" + target, "Apply Template", "");
            Assert.Empty(await QueuedAsync("Apply Application Template"));
            // The choice is name:version, matching what WriteTemplate writes by default.
            await PostFormAsync(client, "/apply-template?applicationId=" + target, "Apply Template", "web-template:2.0.1");
            await RunQueuedAsync("Apply Application Template");

            Assert.Equal("Log-Information built;", Privobex.BuildMaster.Rafts.RaftItems.GetItem(Privobex.Extensibility.RaftRepositories.RaftItemType.OtterScript, target, "Build").Item.ReadAllText());
        }

        [Fact]
        public async Task TwoApplicationsAreCreatedFromTwoTemplatesOfTheTemplatesSourceEachWithItsItemsAndItsOwnSlug()
        {
            var folder = System.IO.Path.Combine(host.Database.DataDirectory, "sample-feed");
            // The folder is served by a separate feed process, and its URL with a trailing slash
            // becomes the Templates source, so this test reads templates over HTTP rather than
            // from disk.
            using var feed = await StandIn.StartAsync("PackageFeedStandIn", "--folder", folder);
            UseTemplatesSource(feed.Url + "/");
            // Both templates set the same slug "sample" and carry the sample tags instead of
            // "template", so they are offered on the from-sample page and must not pass their
            // shared slug to the applications.
            foreach (var name in new[] { "Shop", "Blog" })
                WriteTemplate(folder, new() { Name = name, ConfigurationXml = new Privobex.BuildMaster.Applications.ApplicationConfiguration { Slug = "sample" }.SerializeToPersistedObjectXml(), RaftItems = [(Privobex.Extensibility.RaftRepositories.RaftItemType.OtterScript, "Build", "Log-Information " + name + ";")] },
                    name.ToLowerInvariant() + "-sample", "\"privobex\",\"sample2022\"");
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync("/administration/applications/new/from-sample");
            // The samples list is fetched from the AJAX URL that the page embeds, found by its
            // GetSamples ending.
            var samples = await client.GetStringAsync(Regex.Match(page, "/0x44/[^\"']*GetSamples").Value);
            Assert.Contains("Shop", samples);
            Assert.Contains("Blog", samples);
            foreach (var name in new[] { "Shop", "Blog" })
                await PostFormAsync(client, $"/administration/applications/create/from-template?PackageName={name.ToLowerInvariant()}-sample&PackageVersion=2.0.1&PackageTitle={name}", "Create Application", "My " + name);
            // One call runs both queued imports, since RunQueuedAsync takes every pending
            // execution of the type.
            await RunQueuedAsync("Import Application");
            ApplicationCache.Invalidate();

            foreach (var name in new[] { "Shop", "Blog" })
            {
                var app = ApplicationCache.GetApplication("My " + name);
                Assert.Equal("Log-Information " + name + ";", Privobex.BuildMaster.Rafts.RaftItems.GetItem(Privobex.Extensibility.RaftRepositories.RaftItemType.OtterScript, app.Application_Id, "Build").Item.ReadAllText());
                // The slug comes from the new name, not the template: "My Shop" gives "my-shop",
                // and "My Blog" gives "my-blog".
                Assert.Equal("my-" + name.ToLowerInvariant(), app.ApplicationConfiguration.Slug);
            }
        }

        [Fact]
        public async Task ApplyingATemplateKeepsTheApplicationsOwnSlug()
        {
            var folder = System.IO.Path.Combine(host.Database.DataDirectory, "slug-templates");
            UseTemplatesSource(folder);
            // The template carries both a slug and a feature flag, so the test can tell which
            // settings the apply keeps from the target and which it takes from the template.
            var config = new Privobex.BuildMaster.Applications.ApplicationConfiguration { Slug = "template-slug", AllowBuildMasterIssues = true };
            WriteTemplate(folder, new() { Name = "Slug Template", ConfigurationXml = config.SerializeToPersistedObjectXml() }, "slug-template");
            // The target has its own slug, set through its configuration when it is created.
            var target = new DB.Context().Applications_CreateApplication("Own Slug", "MajorMinor", "Sequential", taskConfigurationXml: new Privobex.BuildMaster.Applications.ApplicationConfiguration { Slug = "own-slug" }.SerializeToPersistedObjectXml()).Value;
            ApplicationCache.Invalidate();
            using var client = host.CreateBehindLicenceCheckClient();

            await PostFormAsync(client, "/apply-template?applicationId=" + target, "Apply Template", "slug-template:2.0.1");
            await RunQueuedAsync("Apply Application Template");
            ApplicationCache.Invalidate();

            var applied = ApplicationCache.GetApplication(target).ApplicationConfiguration;
            // The target keeps "own-slug" while the template's other setting still arrives, so
            // applying merges the settings rather than replacing them whole.
            Assert.Equal("own-slug", applied.Slug);
            Assert.True(applied.AllowBuildMasterIssues);
        }

        [Fact]
        public async Task AnApplicationExportedAsATemplateIsAppliedToAnotherAndATakenTemplateNameIsRefused()
        {
            // Exports are written into this folder, which is also the Templates source, so an
            // exported template can be applied straight away.
            UseTemplatesSource(System.IO.Path.Combine(host.Database.DataDirectory, "exported-templates"));
            var source = (await DB.Applications_CreateApplicationAsync("Export Source", null, null)).Value;
            var target = (await DB.Applications_CreateApplicationAsync("Export Target", null, null)).Value;
            ApplicationCache.Invalidate();
            // The script written on the source is what the export must carry across to the target.
            Privobex.BuildMaster.Rafts.RaftItems.WriteItem(Privobex.Extensibility.RaftRepositories.RaftItemType.OtterScript, source, "Deploy", "Log-Information exported;");
            using var client = host.CreateBehindLicenceCheckClient();

            await PostFormAsync(client, "/export-sample-template?applicationId=" + source, "Export Template", "exported", "2.0");
            // Exporting again under the same name must be refused with a message in the returned
            // page.
            var taken = await (await PostFormAsync(client, "/export-sample-template?applicationId=" + source, "Export Template", "exported", "2.0")).Content.ReadAsStringAsync();
            // The export's version "2.0" is applied as "2.0.0", which shows the export stores a
            // three-part version.
            await PostFormAsync(client, "/apply-template?applicationId=" + target, "Apply Template", "exported:2.0.0");
            await RunQueuedAsync("Apply Application Template");

            Assert.Contains("There is already a template named exported", taken);
            Assert.Equal("Log-Information exported;", Privobex.BuildMaster.Rafts.RaftItems.GetItem(Privobex.Extensibility.RaftRepositories.RaftItemType.OtterScript, target, "Deploy").Item.ReadAllText());
        }

        /// <summary>Points the global "Templates" package source at the feed (a URL or a folder).</summary>
        private static void UseTemplatesSource(string feedUrl) =>
            DB.SecureResources_CreateOrUpdateSecureResource("Templates", null, null, "G", new Privobex.Extensions.PackageSources.UniversalPackageSource { FeedUrl = feedUrl }.SerializeToPersistedObjectXml(),
                secureResourceId: DB.SecureResources_GetSecureResourceByName("Templates")?.SecureResource_Id);

        /// <summary>Writes the application package into the folder as a template (tagged "template", or <paramref name="tags"/>) at version 2.0.1.</summary>
        private static void WriteTemplate(string folder, Privobex.BuildMaster.Applications.ImportExport.ApplicationPackage package, string name = "web-template", string tags = "\"template\"")
        {
            // Creates the folder on demand, so a test can point the Templates source at a folder
            // that does not exist yet.
            System.IO.Directory.CreateDirectory(folder);
            using var file = System.IO.File.Create(System.IO.Path.Combine(folder, name + ".upack"));
            package.Write(file, name, Privobex.UPack.UniversalPackageVersion.Parse("2.0.1"));
            // Rewinds the stream the package was just written into, so the archive opened in
            // update mode reads that content from its start.
            file.Position = 0;
            using var zip = new System.IO.Compression.ZipArchive(file, System.IO.Compression.ZipArchiveMode.Update);
            // The manifest the package writer made is dropped and replaced, so the name, title and
            // tags are set by the caller.
            zip.GetEntry("upack.json").Delete();
            using var writer = new System.IO.StreamWriter(zip.CreateEntry("upack.json").Open());
            // The title is the package's Name, and the tags text goes between the brackets as raw
            // JSON, so callers pass quoted strings separated by commas; the version is always
            // 2.0.1.
            writer.Write("{\"name\":\"" + name + "\",\"version\":\"2.0.1\",\"title\":\"" + package.Name + "\",\"tags\":[" + tags + "]}");
        }

        [Fact]
        public async Task GroupsAreCreatedAndListedAndAGroupWithoutANameIsRefused()
        {
            using var client = host.CreateBehindLicenceCheckClient();

            // Values follow the group form: name, description, parent. The nameless group is
            // traced by its description, since it has no name to look it up by.
            await PostFormAsync(client, "/administration/applications/groups/edit", "Create Group", "", "no name", "");
            await PostFormAsync(client, "/administration/applications/groups/edit", "Create Group", "Web Group", "web things", "");
            // The parent id is read back from the database and posted as the child's parent.
            var parent = DB.ApplicationGroups_GetApplicationGroups().Single(g => g.ApplicationGroup_Name == "Web Group").ApplicationGroup_Id;
            await PostFormAsync(client, "/administration/applications/groups/edit", "Create Group", "Web Child", "", parent.ToString());

            // A group saved without a name would carry this description, so its absence shows the
            // save was refused.
            Assert.DoesNotContain(DB.ApplicationGroups_GetApplicationGroups(), g => g.ApplicationGroup_Description == "no name");
            Assert.Equal(parent, DB.ApplicationGroups_GetApplicationGroups().Single(g => g.ApplicationGroup_Name == "Web Child").Parent_ApplicationGroup_Id);
            var list = await client.GetStringAsync("/administration/applications/groups");
            Assert.Contains("Web Group", list);
            Assert.Contains("Web Child", list);
        }

        /// <summary>A team calendar saved on its edit page as the page shows it stays with its group.</summary>
        [Fact]
        public async Task ATeamCalendarSavedAsShownStaysWithItsGroup()
        {
            // The calendar is tied to this user group, which the save must keep.
            DB.Users_CreateGroup("Release Team");
            DB.Calendars_CreateOrUpdateCalendar("Team Releases", "T", "Release Team", null, "Admin");
            var id = DB.Calendars_GetCalendars().Single(c => c.Calendar_Name == "Team Releases").Calendar_Id;
            using var client = host.CreateBehindLicenceCheckClient();
            var url = "/calendars/edit?CalendarId=" + id;

            var page = await client.GetStringAsync(url);
            // For each select, takes the value of its selected option, or an empty string when
            // none is selected; Singleline lets the pattern span the lines between the select's
            // tags.
            var shown = Regex.Matches(page, "<select [^>]*>(.*?)</select>", RegexOptions.Singleline)
                .Select(m => Regex.Match(Regex.Match(m.Groups[1].Value, "<option [^>]*selected[^>]*>").Value, "value=\"([^\"]*)\"").Groups[1].Value);
            // Posts the name followed by each select's shown choice, so the save repeats exactly
            // what the page displayed.
            await PostFormAsync(client, url, "Save Calendar", ["Team Releases", .. shown]);

            // If the page showed the group wrongly, reposting it would have changed the calendar's
            // owner.
            Assert.Equal("Release Team", DB.Calendars_GetCalendar(id).Principal_Name);
        }

        [Fact]
        public async Task TheCalendarDrawsItsGridWithTheScriptThatItsEntryPointNames()
        {
            DB.Calendars26_CreateOrUpdateCalendar("Release Days", null, null);
            var id = DB.Calendars26_GetCalendars().Single(c => c.Calendar_Name == "Release Days").Calendar_Id;
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync("/calendar26?CalendarId=" + id);
            // The script is found through the src whose path names the page's script file, with
            // any query string after it.
            var script = await client.GetStringAsync(Regex.Match(page, "src=\"(/Pages/Calendars26/CalendarOverview26Page.cs.js[^\"]*)\"").Groups[1].Value);

            Assert.Contains("<table class=\"calendar\"", page);
            // The page calls an Init on one object name and the script must define that same name,
            // so the two are checked against each other.
            Assert.Contains("CalendarOverview2Page.Init(", page);
            Assert.Contains("var CalendarOverview2Page", script);
        }

        /// <summary>The calendar list's AJAX delete method deletes a calendar only for a user who may configure BuildMaster.</summary>
        [Fact]
        public async Task ACalendarIsDeletedOnlyByAUserWhoMayConfigureBuildMaster()
        {
            DB.Calendars26_CreateOrUpdateCalendar("Kept Days", null, null);
            var id = DB.Calendars26_GetCalendars().Single(c => c.Calendar_Name == "Kept Days").Calendar_Id;
            using var client = host.CreateBehindLicenceCheckClient();
            var delete = $"/0x44/BuildMaster.WebApplication/{typeof(Privobex.BuildMaster.Web.WebApplication.Pages.Calendars26.Admin.ListCalendarsPage).FullName}/DeleteCalendar?calendarId={id}";

            // The first post is made while the configure task is withheld and must fail.
            var denied = await ScriptPagesTests.DeniedToAdministratorsAsync(Privobex.Security.BuildMasterSecuredTask.Admin_ConfigureBuildMaster, null, null, () => client.PostAsync(delete, null));
            // Read right after the denied post and before the allowed one, so it shows the
            // calendar survived the refusal.
            var kept = DB.Calendars26_GetCalendar(id);
            var allowed = await client.PostAsync(delete, null);

            Assert.False(denied.IsSuccessStatusCode);
            Assert.NotNull(kept);
            Assert.True(allowed.IsSuccessStatusCode);
            Assert.Null(DB.Calendars26_GetCalendar(id));
        }

        [Fact]
        public async Task ReleasesAreResequencedByTheDragScriptThatThePageNames()
        {
            var app = new DB.Context().Applications_CreateApplication("Resequence App", "MajorMinor", "Sequential").Value;
            ApplicationCache.Invalidate();
            // The "Rel" pipeline is written as a raft item and the pipeline cache cleared, so
            // creating releases on that pipeline finds it.
            Privobex.BuildMaster.Rafts.RaftItems.WriteItem(Privobex.Extensibility.RaftRepositories.RaftItemType.Pipeline, new ApplicationId(app), "Rel", new Privobex.BuildMaster.Pipelines.Pipeline().ToJson());
            Privobex.BuildMaster.Pipelines.PipelineCache.InvalidateAll();
            Privobex.BuildMaster.API.Releases.CreateRelease(app, "Rel", "1.0");
            Privobex.BuildMaster.API.Releases.CreateRelease(app, "Rel", "1.1");
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync("/applications/" + app + "/releases/resequence");
            // The drag script is located by its file name in a src attribute and fetched, to show
            // the page names a script that exists.
            var script = await client.GetAsync(Regex.Match(page, "src=\"([^\"]*inedobm_sortableex.js)\"").Groups[1].Value);
            // The resequence URL is the first argument the page passes to the drag plugin.
            var url = Regex.Match(page, "inedobm_sortableex\\('([^']+)'").Groups[1].Value;
            // Posts one drag as the script would: release 1.1 moved to position 1, swapped with
            // 1.0.
            await client.PostAsync(url, new FormUrlEncodedContent(new Dictionary<string, string> { ["applicationId"] = app.ToString(), ["id"] = "1.1", ["swappedId"] = "1.0", ["idx"] = "1" }));

            Assert.Contains("$.fn.inedobm_sortableex", await script.Content.ReadAsStringAsync());
            // Ordering by sequence, highest first, must give 1.0 then 1.1 after the swap.
            Assert.Equal(["1.0", "1.1"], DB.Releases_GetReleases(app, null, null, null).OrderByDescending(r => r.Release_Sequence).Select(r => r.Release_Number));
        }

        [Fact]
        public async Task AnApostropheInTheResequencePagesLinkStaysInsideTheScriptsString()
        {
            var app = new DB.Context().Applications_CreateApplication("Resequence Link App", "MajorMinor", "Sequential").Value;
            ApplicationCache.Invalidate();
            Privobex.BuildMaster.Rafts.RaftItems.WriteItem(Privobex.Extensibility.RaftRepositories.RaftItemType.Pipeline, new ApplicationId(app), "Rel", new Privobex.BuildMaster.Pipelines.Pipeline().ToJson());
            Privobex.BuildMaster.Pipelines.PipelineCache.InvalidateAll();
            Privobex.BuildMaster.API.Releases.CreateRelease(app, "Rel", "1.0");
            using var client = host.CreateBehindLicenceCheckClient();

            // The apostrophe in the query reaches the page's script, where it must be written as
            // an escape so it cannot end the single-quoted string.
            var page = await client.GetStringAsync("/applications/" + app + "/releases/resequence?from=it's");

            Assert.DoesNotContain("from=it's", page);
            Assert.Contains("from=it\\u0027s", page);
        }

        [Fact]
        public async Task ABuildsTestsTabOfAnApplicationWithoutASlugOpensThatBuildsTests()
        {
            // No configuration is given, so the application has no slug and the tab is reached by
            // the numeric id in the path.
            var app = new DB.Context().Applications_CreateApplication("No Slug App", "MajorMinor", "Sequential").Value;
            ApplicationCache.Invalidate();
            // An ad hoc build gives a build id without needing a pipeline or release.
            var build = await Privobex.BuildMaster.DataModels.BuildModel.CreateAdHocBuildAsync(app, null, null, null);
            using var client = host.CreateBehindLicenceCheckClient();

            var tab = await client.GetStringAsync($"/applications/{app}/builds/unit-tests?buildId={build.BuildId}");

            Assert.Contains("No unit tests were run for this build.", tab);
        }

        [Fact]
        public async Task AnApplicationNamedWithADigitFirstIsReachedByTheSlugItIsGiven()
        {
            using var client = host.CreateBehindLicenceCheckClient();

            // Values follow the create-blank form: name, an empty field, then two checked boxes.
            await PostFormAsync(client, "/administration/applications/create-blank", "Create", "2nd Storefront", "", "checked", "checked");
            ApplicationCache.Invalidate();
            // The slug is read back from the stored configuration rather than guessed, since the
            // name starts with a digit.
            var slug = ApplicationCache.GetApplication("2nd Storefront").ApplicationConfiguration.Slug;

            Assert.Contains("2nd Storefront", await client.GetStringAsync($"/applications/{slug}/overview"));
        }

        [Fact]
        public async Task ABlankApplicationsStarterScriptsAreListedAsTheOtterScriptsThatItsBuildRuns()
        {
            using var client = host.CreateBehindLicenceCheckClient();

            // the group field, shown once other tests made groups, comes before the options; the scripts' box is the last
            await PostFormAsync(client, "/administration/applications/create-blank", "Create", "Starter Scripts", "", "", "checked", "checked");
            ApplicationCache.Invalidate();
            var app = ApplicationCache.GetApplication("Starter Scripts").Application_Id;
            // The scripts list must show the starter scripts, not the empty-list message.
            var list = await client.GetStringAsync(Privobex.BuildMaster.Web.WebApplication.Pages.Scripts.ListScriptsPage.BuildUrl(new ApplicationId(app)));

            Assert.DoesNotContain("No scripts have been created yet", list);
            Assert.Contains(">Deploy<", list);
            var build = Privobex.BuildMaster.Rafts.RaftItems.GetItem(Privobex.Extensibility.RaftRepositories.RaftItemType.OtterScript, app, "Build");
            // Compiling the Build script's text and getting a script back shows the starter script
            // is valid for the build to run.
            Assert.NotNull(Privobex.ExecutionEngine.Parser.Compiler.CompileText(build.Item.ReadAllText()).Script);
        }

        [Fact]
        public async Task ACloneDoesNotTakeTheSlugOfItsSource()
        {
            using var client = host.CreateBehindLicenceCheckClient();
            // The source is made through the page, so it gets a slug of its own from its name.
            await PostFormAsync(client, "/administration/applications/create-blank", "Create", "Slug Source", "", "checked", "checked");
            ApplicationCache.Invalidate();
            var source = ApplicationCache.GetApplication("Slug Source");

            await PostFormAsync(client, "/administration/applications/clone", "Clone Application", source.Application_Id.ToString(), "Slug Copy");
            await RunQueuedAsync("Clone Application");
            ApplicationCache.Invalidate();

            // The clone's slug comes from its own name: "Slug Copy" gives "slug-copy".
            Assert.Equal("slug-copy", ApplicationCache.GetApplication("Slug Copy").ApplicationConfiguration.Slug);
        }

        [Fact]
        public async Task AReleaseSchemeChosenOnTheFeaturesPageNumbersTheNextRelease()
        {
            var app = new ApplicationId(new DB.Context().Applications_CreateApplication("Scheme App", "MajorMinor", "Sequential").Value);
            using var client = host.CreateBehindLicenceCheckClient();
            var features = Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Settings.EditApplicationFeaturesPage.BuildUrl(app);
            var page = await client.GetStringAsync(features);
            // Finds the release-scheme select by the option it offers; the tempered pattern stops
            // at the first closing select, so the option must be inside the same select.
            var scheme = Regex.Match(page, "<select name=\"([^\"]+)\"[^>]*>(?:(?!</select>).)*value=\"MajorMinorRevision\"", RegexOptions.Singleline).Groups[1].Value;

            // Only the scheme, the Save link's event target and the CSRF token are posted, so the
            // page must save the scheme from a partial form.
            await client.PostAsync(features, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                [scheme] = "MajorMinorRevision",
                ["__AhEventTarget"] = Regex.Match(page, "<a [^>]*name=\"([^\"]+)\"[^>]*>Save</a>").Groups[1].Value,
                ["__AhCsrf"] = Regex.Match(page, "name=\"__AhCsrf\" value=\"([^\"]+)\"").Groups[1].Value
            }));

            Assert.Equal("MajorMinorRevision", DB.Applications_GetApplication(app.Id).ReleaseNumber_Scheme_Name);
            // Under the three-part scheme the create-release page suggests "1.0.0" as the next
            // number.
            Assert.Contains("value=\"1.0.0\"", await client.GetStringAsync(Privobex.BuildMaster.Web.WebApplication.Pages.Releases.CreateReleasePage.BuildUrl(app)));
        }

        [Fact]
        public async Task TheFeaturesPageListsEachTargetOnceAndADockerApplicationsSavesAndReloadsAsDocker()
        {
            var config = new ApplicationConfiguration { Target = ApplicationTarget.ContainerRegistry, DevelopmentPlatform = ApplicationDevelopmentPlatform.DotNet };
            var app = new DB.Context().Applications_CreateApplication("Features Docker App", "MajorMinor", "Sequential", taskConfigurationXml: config.SerializeToPersistedObjectXml()).Value;
            ApplicationCache.Invalidate();
            using var client = host.CreateBehindLicenceCheckClient();
            var url = "/administration/settings/application-features?ApplicationId=" + app;
            // Returns the page's last select, which is the target picker.
            string Target(string page) => Regex.Matches(page, "<select [^>]*>(?:(?!</select>).)*</select>", RegexOptions.Singleline)[^1].Value;

            var before = Target(await client.GetStringAsync(url));
            // Values fill the features form in field order; the last repeats whichever target
            // option was selected on load, so the save writes back what the page showed.
            await PostFormAsync(client, url, "Save", "Sequential", "checked", "", "", "", "Optional", "", "MajorMinor", "", "", "DotNet", Regex.Match(before, "value=\"([^\"]+)\" selected").Groups[1].Value);
            ApplicationCache.Invalidate();

            // Enum.GetValues repeats a value shared by several names; Distinct counts each value
            // once, so the picker must offer one option per value.
            Assert.Equal(System.Enum.GetValues<ApplicationTarget>().Distinct().Count(), Regex.Matches(before, "<option").Count);
            // The container-registry target is shown and saved as "Docker", both on reload and in
            // the stored configuration.
            Assert.Contains("value=\"Docker\" selected", Target(await client.GetStringAsync(url)));
            Assert.Equal(ApplicationTarget.Docker, ApplicationCache.GetApplication(app).ApplicationConfiguration.Target);
            // The one "checked" box in the post turns on build tests.
            Assert.True(ApplicationCache.GetApplication(app).ApplicationConfiguration.DisplayBuildTests);
        }

        [Fact]
        public async Task IssuesAreCreatedInTheChosenReleaseOrUnassigned()
        {
            var config = new Privobex.BuildMaster.Applications.ApplicationConfiguration { AllowBuildMasterIssues = true, Slug = "issue-app" };
            var app = new DB.Context().Applications_CreateApplication("Issue App", "MajorMinor", "Sequential", taskConfigurationXml: config.SerializeToPersistedObjectXml()).Value;
            ApplicationCache.Invalidate();
            DB.Releases_CreateOrUpdateRelease(app, "1.0", "Main", null);
            using var client = host.CreateBehindLicenceCheckClient();

            // Values follow the issue form: release, type, title, description. The second issue
            // has no release, so it stays unassigned.
            await PostFormAsync(client, "/applications/issue-app/issues/edit", "Create Issue", "1.0", "Bug", "Login fails", "");
            await PostFormAsync(client, "/applications/issue-app/issues/edit", "Create Issue", "", "Task", "Tidy up", "");

            // Each issue becomes title@release, with nothing after the "@" for the unassigned one;
            // Order makes the comparison independent of database order.
            Assert.Equal(["Login fails@1.0", "Tidy up@"], DB.Issues_GetIssues(app).Select(i => i.Title_Text + "@" + i.Release_Number).Order());
        }

        [Fact]
        public async Task BlankApplicationsOpenRightAfterTheyAreMadeAndATakenNameIsRefused()
        {
            // Fills the application cache first, so the new applications must be visible even
            // though the cache was already loaded.
            ApplicationCache.GetApplications();
            using var client = host.CreateBehindLicenceCheckClient();

            foreach (var name in new[] { "Fresh One", "Fresh Two" })
            {
                var created = await (await PostFormAsync(client, "/administration/applications/create-blank", "Create", name, "", "", "")).Content.ReadAsStringAsync();
                // The overview link is scraped from the create response and must open the
                // application just made.
                var overview = await client.GetAsync(Regex.Match(created, "/applications/[^/\"']+/overview").Value);
                Assert.Contains(name, await overview.Content.ReadAsStringAsync());
            }
            // Reusing the first name must be refused with a uniqueness message.
            var taken = await PostFormAsync(client, "/administration/applications/create-blank", "Create", "Fresh One", "", "", "");

            Assert.Contains("Application names must be unique", await taken.Content.ReadAsStringAsync());
        }

        /// <summary>A file raft whose commit fails leaves no application behind, so the name is free for another try.</summary>
        [Fact]
        public async Task ABlankApplicationWhoseRaftCommitFailsIsNotKept()
        {
            // FailCommit is persisted in the raft's stored configuration, so repositories made
            // from it refuse to commit too.
            int raft = DB.Rafts_CreateOrUpdateRaft("Refusing Raft", null, new TestRaft { FailCommit = true }.SerializeToPersistedObjectXml()).Value;
            try
            {
                using var client = host.CreateBehindLicenceCheckClient();

                // The create-blank form is posted with the raft chosen; the commit failure must
                // surface in the response.
                var response = await CreateBlankInRaftAsync(client, "Unpushed App", "Refusing Raft");
                ApplicationCache.Invalidate();

                Assert.Contains("push refused", await response.Content.ReadAsStringAsync());
                Assert.Null(ApplicationCache.GetApplication("Unpushed App"));
            }
            finally
            {
                // The raft is deleted even on failure, so it does not stay listed for later tests.
                DB.Rafts_DeleteRaft(raft);
            }
        }

        /// <summary>Creating an application in a file raft disposes the raft's repository and the application's one in it.</summary>
        [Fact]
        public async Task ABlankApplicationInAFileRaftDisposesTheRepositoriesItUsed()
        {
            // Counters are reset after the raft's configuration is serialized, because making that
            // configuration object also increments Created.
            int raft = DB.Rafts_CreateOrUpdateRaft("Counted Raft", null, new TestRaft().SerializeToPersistedObjectXml()).Value;
            TestRaft.Created = TestRaft.Disposed = 0;
            try
            {
                using var client = host.CreateBehindLicenceCheckClient();

                await CreateBlankInRaftAsync(client, "Counted App", "Counted Raft");
                ApplicationCache.Invalidate();

                Assert.NotNull(ApplicationCache.GetApplication("Counted App"));
                // Two repositories are made, the raft's and the project-scoped one it returns for
                // the application, and both must be disposed.
                Assert.Equal((2, 2), (TestRaft.Created, TestRaft.Disposed));
            }
            finally
            {
                DB.Rafts_DeleteRaft(raft);
            }
        }

        /// <summary>Creates a blank application, with no scripts or pipeline, in the raft named <paramref name="raftName"/>.</summary>
        private static async Task<HttpResponseMessage> CreateBlankInRaftAsync(HttpClient client, string name, string raftName)
        {
            const string url = "/administration/applications/create-blank";
            // Clears the raft cache so the raft just stored is listed on the form.
            RaftId.InvalidateCache();
            var page = await client.GetStringAsync(url);
            // Posts only the name, the raft choice, the Create link and the CSRF token; the raft
            // select is the one whose options contain the raft's name before its closing tag.
            return await client.PostAsync(url, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                [Regex.Match(page, "<input type=\"text\" [^>]*name=\"([^\"]+)\"").Groups[1].Value] = name,
                [Regex.Match(page, "<select [^>]*name=\"([^\"]+)\"(?:(?!</select>).)*>" + raftName + "<", RegexOptions.Singleline).Groups[1].Value] = raftName,
                ["__AhEventTarget"] = Regex.Match(page, "<a [^>]*name=\"([^\"]+)\"[^>]*>Create</a>").Groups[1].Value,
                ["__AhCsrf"] = Regex.Match(page, "name=\"__AhCsrf\" value=\"([^\"]+)\"").Groups[1].Value
            }));
        }

        [Fact]
        public async Task IssuesAreCreatedRightAfterTheyAreEnabled()
        {
            var app = new DB.Context().Applications_CreateApplication("Issues Later", "MajorMinor", "Sequential", taskConfigurationXml: new Privobex.BuildMaster.Applications.ApplicationConfiguration { Slug = "issues-later" }.SerializeToPersistedObjectXml()).Value;
            ApplicationCache.Invalidate();
            using var client = host.CreateBehindLicenceCheckClient();

            // Values fill the features form in order; the two checked boxes and the platform
            // values here switch issues on for an application created without them.
            await PostFormAsync(client, "/administration/settings/application-features?ApplicationId=" + app, "Save",
                "Sequential", "", "", "", "", "Optional", "", "MajorMinor", "checked", "checked", "Other", "General");
            // The issue is created at once through the slug, with no further setup between
            // enabling and creating.
            await PostFormAsync(client, "/applications/issues-later/issues/edit", "Create Issue", "", "Task", "Tidy up", "");

            Assert.Equal(["Tidy up"], DB.Issues_GetIssues(app).Select(i => i.Title_Text));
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

            // Values follow the change-script form: release, an empty field, name, script text.
            await PostFormAsync(client, url, "Save Change Script", "1.0", "", "01 init", "SELECT 1;");
            // The same name under another release is accepted, because names are checked only
            // within a release.
            await PostFormAsync(client, url, "Save Change Script", "1.1", "", "01 init", "SELECT 2;");
            // Differing only by case from a name already in release 1.0 is refused, so the
            // comparison ignores case; the assertion shows two scripts, with their first texts.
            await PostFormAsync(client, url, "Save Change Script", "1.0", "", "01 INIT", "SELECT 3;");

            Assert.Equal(["1.0:SELECT 1;", "1.1:SELECT 2;"], DB.DatabaseChangeScripts_GetChangeScripts(app).Select(c => c.Release_Number + ":" + c.Script_Text).Order());
        }

        [Fact]
        public async Task AChangeScriptEditedFromItsOwnPageIsCheckedAgainstItsApplicationsScripts()
        {
            var app = new DB.Context().Applications_CreateApplication("Script Edit App", "MajorMinor", "Sequential").Value;
            ApplicationCache.Invalidate();
            DB.Releases_CreateOrUpdateRelease(app, "1.0", "Main", null);
            // The first script has a group, which the edit page must offer as an option.
            DB.DatabaseChangeScripts_CreateOrUpdateChangeScript(app, "1.0", "01 init", "SELECT 1;", true, "Schema", null);
            DB.DatabaseChangeScripts_CreateOrUpdateChangeScript(app, "1.0", "02 more", "SELECT 2;", true, null, null);
            // The second script is edited from its own page, which is given no application id, so
            // the page must find the application through the script.
            var second = DB.DatabaseChangeScripts_GetChangeScripts(app).Single(c => c.Script_Name == "02 more").Script_Id;
            using var client = host.CreateBehindLicenceCheckClient();
            var url = Privobex.BuildMaster.Web.WebApplication.Pages.Applications.ChangeScripts.CreateOrUpdateChangeScriptPage.BuildUrl(null, second);

            var page = await client.GetStringAsync(url);
            // Renaming it to differ only by case from the first script must be refused, leaving
            // both names and texts as they were.
            await PostFormAsync(client, url, "Save Change Script", "1.0", "", "01 INIT", "checked", "SELECT 3;");

            Assert.Contains("<option value=\"Schema\">", page);
            Assert.Equal(["01 init:SELECT 1;", "02 more:SELECT 2;"], DB.DatabaseChangeScripts_GetChangeScripts(app).Select(c => c.Script_Name + ":" + c.Script_Text).Order());
        }

        [Fact]
        public async Task AChangeScriptsEditFormShowsItsGroup()
        {
            var app = new DB.Context().Applications_CreateApplication("Script Group App", "MajorMinor", "Sequential").Value;
            ApplicationCache.Invalidate();
            // The script has no release, and its group must show in the edit form's text box.
            DB.DatabaseChangeScripts_CreateOrUpdateChangeScript(app, null, "01 init", "SELECT 1;", true, "Schema", null);
            var script = DB.DatabaseChangeScripts_GetChangeScripts(app).Single().Script_Id;
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync(Privobex.BuildMaster.Web.WebApplication.Pages.Applications.ChangeScripts.CreateOrUpdateChangeScriptPage.BuildUrl(app, script));

            Assert.Contains("<input type=\"text\" value=\"Schema\"", page);
        }

        [Fact]
        public async Task TheChangeScriptsInactiveFilterListsTheInactiveScripts()
        {
            var app = new DB.Context().Applications_CreateApplication("Inactive Scripts App", "MajorMinor", "Sequential").Value;
            ApplicationCache.Invalidate();
            DB.Releases_CreateOrUpdateRelease(app, "1.0", "Main", null);
            DB.DatabaseChangeScripts_CreateOrUpdateChangeScript(app, "1.0", "01 current", "SELECT 1;", true, null, null);
            // The second script is stored inactive, so the filter must list it and leave out the
            // active one.
            DB.DatabaseChangeScripts_CreateOrUpdateChangeScript(app, "1.0", "02 retired", "SELECT 2;", false, null, null);
            using var client = host.CreateBehindLicenceCheckClient();

            var inactive = await client.GetStringAsync("/applications/" + app + "/change-scripts?Status=inactive");

            Assert.Contains("02 retired", inactive);
            Assert.DoesNotContain("01 current", inactive);
        }

        [Fact]
        public async Task CreatingADeployableLeavesTheGlobalVariablesAlone()
        {
            var app = await CredentialPagesTests.CreateApplicationAsync("Deployable Variables App");
            // A global variable is made beforehand; saving the deployable must neither delete it
            // nor give the deployable variables of its own.
            DB.Variables_CreateOrUpdateVariable("DeployableNeighbour", "S", "kept"u8.ToArray());
            using var client = host.CreateBehindLicenceCheckClient();

            await PostFormAsync(client, Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Deployables.EditDeployablePage.BuildUrl(app, null), "Save Deployable", "Web");

            // Assert.Single fails unless exactly one deployable exists, and returns it.
            var deployable = Assert.Single(DB.Applications_GetDeployables(app));
            Assert.Equal("Web", deployable.Deployable_Name);
            Assert.Contains(DB.Variables_GetVariablesForScope(null, null, null, null, null, null), v => v.Variable_Name == "DeployableNeighbour");
            Assert.Empty(DB.Variables_GetVariablesForScope(null, null, null, null, null, deployable.Deployable_Id));
        }

        [Fact]
        public async Task TheNewApplicationsPlatformPageOffersThePlatformDetectedInItsRepository()
        {
            // A project file at the repository root is what the platform page should detect.
            var (app, resource) = await GitApplicationAsync("Detected Lib", new(), ("Calc.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\"></Project>"));
            using var client = host.CreateBehindLicenceCheckClient();

            // The page is reached with both the application and its repository resource, which is
            // how it reads the repository.
            var page = await client.GetStringAsync(NameNewApplicationPage.SelectNewApplicationDevPlatformPage.BuildUrl(app, resource));

            Assert.Contains(".NET Application<", page);
            Assert.DoesNotContain("Python Application<", page);
        }

        [Fact]
        public async Task AGitSourcedApplicationsOverviewShowsItsSetUpSteps()
        {
            // Git sources plus a chosen platform make the overview show its guided set-up steps.
            var config = new ApplicationConfiguration { Sources = ApplicationSources.GitRepository, DevelopmentPlatform = ApplicationDevelopmentPlatform.Python };
            var (app, _) = await GitApplicationAsync("Guided App", config, ("calc.py", "def add(a, b):\n    return a + b\n"));
            using var client = host.CreateBehindLicenceCheckClient();

            var overview = await client.GetStringAsync(ApplicationOverviewPage.BuildUrl(app.Id));

            Assert.Contains("Welcome to your new Python Application!", overview);
            Assert.Contains("connected your application to Git", overview);
        }

        [Fact]
        public async Task TheDockerPathsScriptsAreListedOnTheScriptsPage()
        {
            var (app, resource) = await GitApplicationAsync("Docker Path App", new(), ("Dockerfile", "FROM scratch\n"));
            using var client = host.CreateBehindLicenceCheckClient();

            // Values follow the Docker step's form: registry, repository name, then "True".
            await PostFormAsync(client, NameNewApplicationPage.CreateDockerRepositoryPage.BuildUrl(app, resource), "Create Application", "ProGet/containers", "docker-path-app", "True");
            var list = await client.GetStringAsync(Privobex.BuildMaster.Web.WebApplication.Pages.Scripts.ListScriptsPage.BuildUrl(app));

            // Each script the Docker path creates must appear as a link text on the scripts page.
            foreach (var name in new[] { "BuildDockerImage", "Tag", "Deploy" })
                Assert.Contains(">" + name + "<", list);
        }

        [Fact]
        public async Task TheWizardsDockerAndAzureApplicationsAreGuidedAndOfferedTheStepsOfTheirTarget()
        {
            var config = new ApplicationConfiguration { Sources = ApplicationSources.GitRepository, DevelopmentPlatform = ApplicationDevelopmentPlatform.DotNet };
            // One application's repository has a Dockerfile and the other's a project file, so
            // each goes down a different target path.
            var (docker, dockerResource) = await GitApplicationAsync("Docker Target App", config, ("Dockerfile", "FROM scratch\n"));
            var (azure, azureResource) = await GitApplicationAsync("Azure Target App", config, ("Web.csproj", "<Project />"));
            foreach (var global in DB.Credentials_GetCredentials().Where(c => c.Application_Id == null && c.SecureCredentials is Privobex.Extensibility.Azure.AzureServiceCredentials))
                DB.Credentials_DeleteCredential(global.Credential_Id); // another test's shared Azure connection would count for this application
            using var client = host.CreateBehindLicenceCheckClient();

            await PostFormAsync(client, NameNewApplicationPage.CreateDockerRepositoryPage.BuildUrl(docker, dockerResource), "Create Application", "ProGet/containers", "docker-target-app", "True");
            // The deploy target is chosen by a link whose text is the option's HTML, matched as
            // raw text by PostFormAsync.
            await PostFormAsync(client, NameNewApplicationPage.SelectDeployTargetPage.BuildUrl(azure, azureResource), "<h3>Azure App Service</h3><p>Deploy to an Azure App Service.</p>");
            var build = await Privobex.BuildMaster.DataModels.BuildModel.CreateAdHocBuildAsync(azure.Id, null, null, null);
            // Marking the build's artifacts as inspected stands in for a build that has run.
            DB.Builds_SetBuildConfig(build.BuildId, new Privobex.BuildMaster.Builds.BuildConfiguration { ArtifactsInspected = true }.SerializeToPersistedObjectXml());

            Assert.Contains("Create Docker Run", await client.GetStringAsync(ApplicationOverviewPage.BuildUrl(docker.Id)));
            Assert.Contains("Docker Image Pipeline", await client.GetStringAsync(Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines.CreatePipelinePage.BuildUrl(docker, false)));
            // The Connect to Azure step's link is taken from the overview and HTML-decoded before
            // it is requested.
            var connect = Regex.Match(await client.GetStringAsync(ApplicationOverviewPage.BuildUrl(azure.Id)), "href=\"([^\"]+)\"[^>]*>Connect to Azure<");
            Assert.True(connect.Success, "no Connect to Azure step");
            // The entity in the link text is matched as raw HTML, since PostFormAsync escapes the
            // text and compares it with the page source.
            var tenantStep = await PostFormAsync(client, System.Net.WebUtility.HtmlDecode(connect.Groups[1].Value), "Enter Azure Service Principal &#187;", "tenant-1");
            // The tenant step's response carries the next page in its Location header; that page
            // creates the credential, after which the step must leave the overview.
            await PostFormAsync(client, tenantStep.Headers.Location.OriginalString, "Create Azure Service Principal", "app-1", "s3cret", "Azure Target", "");
            Assert.DoesNotContain("Connect to Azure", await client.GetStringAsync(ApplicationOverviewPage.BuildUrl(azure.Id)));
        }

        [Fact]
        public async Task TheNuGetPackagePathMakesItsScriptsPipelineAndFirstRelease()
        {
            var config = new ApplicationConfiguration { Sources = ApplicationSources.GitRepository, DevelopmentPlatform = ApplicationDevelopmentPlatform.DotNet, Target = ApplicationTarget.ProGetNuGet };
            // The project file sits in a subfolder, and its path is posted to the NuGet
            // configuration form.
            var (app, resource) = await GitApplicationAsync("Package Path App", config, ("Calc/Calc.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\"></Project>"));
            using var client = host.CreateBehindLicenceCheckClient();
            Assert.Contains("Complete NuGet Package Configuration", await client.GetStringAsync(ApplicationOverviewPage.BuildUrl(app.Id)));

            // Values follow the configuration form: package id, first release number, project
            // path, build configuration, then options and the package source.
            await PostFormAsync(client, ConfigureNuGetPackagePattern.BuildUrl(app, resource), "Complete Initial Configuration", "Calc", "1.2.0", "Calc/Calc.csproj", "Release", "", "checked", "", "ProGet::nuget");

            // Completing the form must create exactly these three scripts, a Release pipeline and
            // release 1.2.0.
            Assert.Equal(["Build", "Deploy", "Deploy-RC"], RaftItems.GetItems(app).Where(i => i.RaftItemId.ItemType == RaftItemType.OtterScript).Select(i => i.ItemName).Order());
            Assert.NotNull(RaftItems.GetItem(RaftItemType.Pipeline, app.Id, "Release"));
            Assert.Equal(["1.2.0"], DB.Releases_GetReleases(app).Select(r => r.Release_Number));
        }

        /// <summary>An application of the configuration with a Git connection, synced, to a repository of the files; the application and the connection's resource id.</summary>
        internal async Task<(ApplicationId App, int Resource)> GitApplicationAsync(string name, ApplicationConfiguration config, params (string Path, string Text)[] files)
        {
            // Each application gets its own working folder, named from its name with spaces turned
            // into dashes.
            var work = Path.Combine(host.Database.DataDirectory, "wizard-git", name.Replace(' ', '-'));
            Directory.CreateDirectory(work);
            foreach (var (path, text) in files)
            {
                // Creates any subfolders in the file's path before writing it.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(work, path)));
                File.WriteAllText(Path.Combine(work, path), text);
            }
            // The committer's name and address are passed on each commit, so it works without any
            // global Git identity.
            foreach (var arguments in new[] { "init -q -b main", "add -A", "-c user.name=Tester -c user.email=tester@example.invalid commit -q -m first" })
            {
                // Standard error is redirected so a failing Git command's message becomes the
                // assertion text.
                using var git = Process.Start(new ProcessStartInfo("git", arguments) { WorkingDirectory = work, RedirectStandardError = true });
                git.WaitForExit();
                Assert.True(git.ExitCode == 0, git.StandardError.ReadToEnd());
            }

            // Sets the web temporary path under the test data folder, which the Git sync uses.
            BuildMasterConfig.System.WebTempPath = Path.Combine(host.Database.DataDirectory, "web");
            var app = new ApplicationId(new DB.Context().Applications_CreateApplication(name, "MajorMinor", "Sequential", taskConfigurationXml: config.SerializeToPersistedObjectXml()).Value);
            ApplicationCache.Invalidate();
            var repository = new Privobex.Extensions.Git.GenericGitRepository { RepositoryUrl = work, SyncLocal = true };
            var resource = DB.SecureResources_CreateOrUpdateSecureResource(name, null, app.Id, "R", repository.SerializeToPersistedObjectXml()).Value;
            // Waits for the sync to finish, so pages that read the repository find its files as
            // soon as this returns.
            await GitConnection.FromSecureResourceId(resource).BeginSyncAsync(waitForCompletion: true);
            return (app, resource);
        }

        /// <summary>Loads the page, fills its text, password and checkbox inputs and its selects in order, and presses the link <paramref name="button"/>.</summary>
        internal static async Task<HttpResponseMessage> PostFormAsync(HttpClient client, string url, string button, params string[] values)
        {
            var page = await client.GetStringAsync(url);
            // Takes field names in page order from text, password and checkbox inputs, selects and
            // textareas; other input types and hidden fields are not filled.
            var names = Regex.Matches(page, "<(?:input type=\"(?:text|password|checkbox)\"|select|textarea) [^>]*name=\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToList();
            // Zip stops at the shorter list, so extra fields are not posted and extra values are
            // dropped; a name repeated on the page makes ToDictionary throw.
            var fields = names.Zip(values).ToDictionary(p => p.First, p => p.Second);
            // The event target is the name of the link whose text is exactly the button text,
            // escaped so any characters in it are matched literally.
            fields["__AhEventTarget"] = Regex.Match(page, "<a [^>]*name=\"([^\"]+)\"[^>]*>" + Regex.Escape(button) + "</a>").Groups[1].Value;
            var token = Regex.Match(page, "name=\"__AhCsrf\" value=\"([^\"]+)\"");
            // The CSRF token is added only when the page has one.
            if (token.Success)
                fields["__AhCsrf"] = token.Groups[1].Value;
            return await client.PostAsync(url, new FormUrlEncodedContent(fields));
        }

        /// <summary>Runs the manual executions of the type that pages queued and the service has not run, as its dispatcher would.</summary>
        internal static async Task RunQueuedAsync(string executionType)
        {
            // Runs each queued execution of the type in turn, with its own scoped log.
            foreach (var m in await QueuedAsync(executionType))
            {
                using var log = ScopedExecutionLog.Create(m.Execution_Id);
                // The stored configuration is deserialized back into its execution type and run
                // with the local Context, which gives it the id and log.
                await m.Execution_Configuration.DeserializeFromPersistedObjectXml<GeneralExecution>(true).ExecuteAsync(new Context(m.Execution_Id, log));
                // The log is completed before the execution is marked complete in the database.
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

        /// <summary>A raft that keeps nothing, counts its repositories made and disposed, and refuses its commit when asked to.</summary>
        private sealed class TestRaft : RaftRepository2
        {
            /// <summary>
            /// Shared by every instance and every test; tests reset them before counting.
            /// </summary>
            public static int Created, Disposed;
            /// <summary>
            /// Counts every construction, including repositories the raft returns for a project.
            /// </summary>
            public TestRaft() => Created++;

            /// <summary>
            /// Persisted, so the setting survives when the raft is stored and rebuilt from its
            /// configuration.
            /// </summary>
            [Persistent]
            public bool FailCommit { get; set; }

            /// <summary>
            /// Holds no items, so every read comes back empty and every write or delete does
            /// nothing.
            /// </summary>
            public override IAsyncEnumerable<RaftItem2> GetRaftItemsAsync(CancellationToken cancellationToken = default) => AsyncEnumerable.Empty<RaftItem2>();
            public override IAsyncEnumerable<RaftItem2> GetRaftItemVersionsAsync(RaftItemType type, string name, CancellationToken cancellationToken = default) => AsyncEnumerable.Empty<RaftItem2>();
            public override Task WriteRaftItemAsync(RaftItemType type, string name, Stream content, System.DateTimeOffset? lastWriteTime = null, string modifiedByUser = null, CancellationToken cancellationToken = default) => Task.CompletedTask;
            public override Task DeleteRaftItemAsync(RaftItemType type, string name, CancellationToken cancellationToken = default) => Task.CompletedTask;
            public override IAsyncEnumerable<string> GetProjectsAsync(bool recursive, CancellationToken cancellationToken = default) => AsyncEnumerable.Empty<string>();
            /// <summary>
            /// The project-scoped repository is a new TestRaft that copies FailCommit, so its
            /// commit fails in the same way and its construction is counted.
            /// </summary>
            public override Task<RaftRepository2> GetProjectScopedRaftRepositoryAsync(string project, CancellationToken cancellationToken = default) => Task.FromResult<RaftRepository2>(new TestRaft { FailCommit = this.FailCommit });
            /// <summary>
            /// Throws the message the failing-commit test looks for in the page's response.
            /// </summary>
            public override Task CommitAsync(Privobex.Extensibility.UserDirectories.IUserDirectoryUser user, CancellationToken cancellationToken = default) => this.FailCommit ? throw new IOException("push refused") : Task.CompletedTask;
            /// <summary>
            /// Counts every dispose call, whatever disposing is.
            /// </summary>
            protected override void Dispose(bool disposing) => Disposed++;
        }

        /// <summary>
        /// Gives each execution run by RunQueuedAsync its id and log; the cancellation token is
        /// default, so these runs are never cancelled.
        /// </summary>
        private sealed class Context(int executionId, ScopedExecutionLog log) : IGeneralExecutionContext
        {
            public int ExecutionId { get; } = executionId;
            public CancellationToken CancellationToken => default;
            public ScopedExecutionLog Log { get; } = log;
        }
    }
}
