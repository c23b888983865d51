/*
 * Drives the web application's pipeline, release, build, artifact, raft comparison and release
 * template migration pages over HTTP through the shared TestHost. Most tests use a client that
 * gets past the licence check; a few sign in as a user. Each test creates its own uniquely named
 * application with CreateApplication and writes raft items directly. It then requests pages or
 * posts forms and checks the returned HTML or the stored state. Edits made through pipeline editor
 * pages are read back by WorkingPipeline from the working file kept in temporary files. Tests that
 * change shared privileges, rafts or global pipelines undo those changes in the test itself,
 * because the collection shares one host and database.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Releases;
using Privobex.BuildMaster.Web.WebApplication.Pages.Artifacts;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;
using Privobex.BuildMaster.Web.WebApplication.Pages.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.BuildMaster.Web.WebApplication.Pages.ReleaseTemplates;
using Privobex.Extensibility.RaftRepositories;
using Xunit;
using ApplicationId = Privobex.BuildMaster.ApplicationId;

namespace BuildMaster.WebApplication.Tests
{
    /// <summary>The pipeline, release and release template pages behind the licence check.</summary>
    [Collection("WebApplication")]
    public sealed class PipelineAndReleasePagesTests(TestHost host)
    {
        /// <summary>
        /// Creates the application and writes one pipeline per given name, each with the stages
        /// Integration and Production that later tests rely on. Both caches are invalidated, so the
        /// pages see the new application and pipelines at once.
        /// </summary>
        private static ApplicationId CreateApplication(string name, params string[] pipelines)
        {
            var app = new ApplicationId(new DB.Context().Applications_CreateApplication(name, "MajorMinor", "Sequential").Value);
            // Invalidated right after creation, so lookups of the new application id by the pages
            // and by RaftItems find it.
            ApplicationCache.Invalidate();
            foreach (var pipeline in pipelines)
                RaftItems.WriteItem(RaftItemType.Pipeline, app, pipeline, new Pipeline { Stages = { new() { Name = "Integration" }, new() { Name = "Production" } } }.ToJson());
            // Invalidated once after all pipeline writes rather than after each one.
            PipelineCache.InvalidateAll();
            return app;
        }

        [Fact]
        public async Task TwoPipelinesAreListedAndTheOverviewShowsTheStagesOfOne()
        {
            var app = CreateApplication("Pipelines App", "Alpha", "Beta");
            using var client = host.CreateBehindLicenceCheckClient();

            var list = await client.GetStringAsync(ListPipelinesPage.BuildUrl(app));
            var overview = await client.GetStringAsync(PipelineOverviewPage.BuildUrl(RaftItemId.Parse(RaftItemType.Pipeline, app, "Alpha"), null));

            Assert.Contains("Alpha", list);
            Assert.Contains("Beta", list);
            // The overview renders each stage name followed by the word "Stage".
            Assert.Contains("Integration Stage", overview);
            Assert.Contains("Production Stage", overview);
        }

        [Fact]
        public async Task ThePipelinesPageScriptThatItStartsIsServed()
        {
            var app = CreateApplication("Pipeline Script App", "Alpha");
            using var client = host.CreateBehindLicenceCheckClient();

            var overview = await client.GetStringAsync(PipelineOverviewPage.BuildUrl(RaftItemId.Parse(RaftItemType.Pipeline, app, "Alpha"), null));
            // Takes the pipelines script path out of the page's own script tag, so the file
            // requested is the one the page actually loads.
            var script = await client.GetAsync(System.Text.RegularExpressions.Regex.Match(overview, "<script src=\"(/pages/pipelines/[^\"]+\\.js)\"").Groups[1].Value);

            // The page calls Init, and the served file defines the object Init belongs to.
            Assert.Contains("PipelineOverviewPage.Init();", overview);
            Assert.Contains("var PipelineOverviewPage = {", await script.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task APipelineCreatedFromATemplateOpensWithTheTemplatesEventListeners()
        {
            var app = CreateApplication("Pipeline Template App");
            using var client = host.CreateBehindLicenceCheckClient();

            // NoTemplate makes a blank pipeline named "Blank". The listener text checked below
            // must come with it.
            await TestHost.PostBackAsync(client, $"/pipelines/create?ApplicationId={app.Id}&TemplateName=NoTemplate", "Create Pipeline", "Blank");
            var overview = await client.GetStringAsync(PipelineOverviewPage.BuildUrl(RaftItemId.Parse(RaftItemType.Pipeline, app, "Blank"), null));

            Assert.Contains("Cancel Create", overview);
            Assert.Contains("When build Completes Pipeline", overview);
        }

        /// <summary>A global pipeline made from an application's page is refused under the name of an existing global pipeline.</summary>
        [Fact]
        public async Task AGlobalPipelineMadeFromAnApplicationIsRefusedTheNameOfAnExistingGlobalOne()
        {
            var app = CreateApplication("Global Clash App");
            // Written straight under the global application id, so the name is taken before the
            // form is posted.
            RaftItems.WriteItem(RaftItemType.Pipeline, ApplicationId.Global, "Shared Clash", new Pipeline { Name = "Shared Clash" }.ToJson());
            using var client = host.CreateBehindLicenceCheckClient();

            // CreateGlobal=true asks for a global pipeline from the application's page, so the
            // name is checked against global pipelines.
            var response = await TestHost.PostBackAsync(client, $"/pipelines/create?ApplicationId={app.Id}&CreateGlobal=true&TemplateName=NoTemplate", "Create Pipeline", "Shared Clash");

            Assert.Contains("global::Shared Clash already exists", await response.Content.ReadAsStringAsync());
        }

        /// <summary>A global pipeline is refused the name of one that already exists in the raft chosen for it.</summary>
        [Fact]
        public async Task AGlobalPipelineIsRefusedTheNameOfOneInTheRaftChosenForIt()
        {
            // A second raft, deleted in the finally block so later tests do not see it or its
            // pipeline.
            int raft = DB.Rafts_CreateOrUpdateRaft("Second Pipelines").Value;
            try
            {
                // The clashing pipeline sits in the new raft under the global application, not in
                // the default raft.
                RaftItems.WriteItem(new RaftItemId(new RaftId(raft), ApplicationId.Global, RaftItemType.Pipeline, "Raft Clash"), new Pipeline { Name = "Raft Clash" }.ToJson());
                using var client = host.CreateBehindLicenceCheckClient();

                // The raft id is posted as text to choose the raft, followed by the clashing name.
                var response = await ApplicationPagesTests.PostFormAsync(client, CreatePipelinePage.BuildUrl(ApplicationId.Global, true) + "&TemplateName=NoTemplate", "Create Pipeline", raft.ToString(), "Raft Clash");

                Assert.Contains("global::Raft Clash already exists", await response.Content.ReadAsStringAsync());
            }
            finally
            {
                DB.Rafts_DeleteRaft(raft);
            }
        }

        [Fact]
        public async Task TheStepPageOffersTheApplicationsScripts()
        {
            var app = CreateApplication("Pipeline Step App", "Alpha");
            // One OtterScript item and one plain script item. The step editor must list both by
            // name.
            RaftItems.WriteItem(RaftItemType.OtterScript, app, "Deploy", "Log-Information deploying;");
            RaftItems.WriteItem(RaftItemType.Script, app, "smoke-test.sh", "echo testing");
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync(EditTargetPage.BuildUrl(RaftItemId.Parse(RaftItemType.Pipeline, app, "Alpha"), "Integration"));

            Assert.Contains("<option value=\"Deploy\">Deploy</option>", page);
            Assert.Contains("<option value=\"smoke-test.sh\">smoke-test.sh</option>", page);
        }

        [Fact]
        public async Task APipelineFromATemplateWritesTheScriptsItLacksAsOtterScriptsThatItsTargetsRun()
        {
            var app = CreateApplication("Pipeline Scripts App");
            using var client = host.CreateBehindLicenceCheckClient();

            // The MainBranch template is given the name "Release" and one checked box.
            await TestHost.PostBackAsync(client, $"/pipelines/create?ApplicationId={app.Id}&TemplateName=MainBranch", "Create Pipeline", "Release", "checked");

            // Compiling each generated script and finding a non-null Script shows the template
            // wrote valid OtterScript under these names.
            foreach (var name in new[] { "Build", "Deploy" })
                Assert.NotNull(Privobex.ExecutionEngine.Parser.Compiler.CompileText(RaftItems.GetItem(RaftItemType.OtterScript, app, name).Item.ReadAllText()).Script);
        }

        [Fact]
        public async Task APackagePipelinesRCStageRepackagesTheCIVersionAndItsReleaseStageTheRCVersion()
        {
            var app = CreateApplication("Package Pipeline Scripts App");
            using var client = host.CreateBehindLicenceCheckClient();

            // The posted values fill the form in field order: name, an empty field, a checked box,
            // then the feed and package names.
            await ApplicationPagesTests.PostFormAsync(client, CreatePipelinePage.BuildUrl(app, false) + "&TemplateName=ProGetPackage", "Create Pipeline", "Package", "", "checked", "feed", "Calc");
            var rc = RaftItems.GetItem(RaftItemType.OtterScript, app, "Deploy-RC").Item.ReadAllText();
            var release = RaftItems.GetItem(RaftItemType.OtterScript, app, "Deploy").Item.ReadAllText();

            // The RC stage repackages the -ci.$BuildNumber version as -rc.$BuildNumber. The
            // release stage then repackages that -rc version as the bare release number.
            Assert.Contains("Version: \"$ReleaseNumber-ci.$BuildNumber\",", rc);
            Assert.Contains("NewVersion: \"$ReleaseNumber-rc.$BuildNumber\"", rc);
            Assert.Contains("Version: \"$ReleaseNumber-rc.$BuildNumber\",", release);
            // A regex is used because the whitespace before the closing parenthesis is not fixed.
            Assert.Matches(@"NewVersion: \$ReleaseNumber\s*\)", release);
        }

        [Fact]
        public async Task ThePipelineDetailsColourBoxHasTheChooserItStarts()
        {
            var app = CreateApplication("Pipeline Colour App", "Alpha");
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync(EditPipelineDetailsPage.BuildUrl(RaftItemId.Parse(RaftItemType.Pipeline, app, "Alpha")));
            // The colour picker script path is taken from the page's own script tag before it is
            // requested.
            var script = await client.GetAsync(System.Text.RegularExpressions.Regex.Match(page, "<script src=\"(/Controls/ColorPicker[^\"]+)\"").Groups[1].Value);

            Assert.Contains("').ColorPicker();", page);
            Assert.Contains("$.fn.ColorPicker = function", await script.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task TwoReleasesAreListedAndEachOpensItsOverview()
        {
            var app = CreateApplication("Releases App", "Rel");
            Privobex.BuildMaster.API.Releases.CreateRelease(app.Id, "Rel", "1.0", "First");
            // 1.0 already exists, so the second request is given another number, which the
            // assertion below expects to be 1.1.
            var second = Privobex.BuildMaster.API.Releases.CreateRelease(app.Id, "Rel", "1.0", "Second");
            using var client = host.CreateBehindLicenceCheckClient();

            var list = await client.GetStringAsync(ListReleasesPage.BuildUrl(app));
            // The overview is addressed by release id, so the id is looked up from the number
            // returned above.
            var overview = await client.GetStringAsync(ReleaseOverviewPage.BuildUrl(app, DB.Releases_GetReleaseSlim(app.Id, second).Release_Id));

            Assert.Equal("1.1", second);
            Assert.Contains("First", list);
            Assert.Contains("Second", list);
            Assert.Contains("Second", overview);
        }

        /// <summary>The releases list filtered by the ApplicationId argument shows that application's pipelines, and is refused where managing its releases is denied.</summary>
        [Fact]
        public async Task TheReleasesListFilteredToAnApplicationIsRefusedWhereManagingItsReleasesIsDenied()
        {
            var app = CreateApplication("Releases Filter App", "Filtered Pipeline");
            using var client = host.CreateBehindLicenceCheckClient();

            var allowed = await client.GetStringAsync("/releases?ApplicationId=" + app.Id);
            // The same request is made through ScriptPagesTests.DeniedToAdministratorsAsync for
            // the release management task on this application. It must fail, and the failure page
            // must not show the pipeline name.
            var denied = await ScriptPagesTests.DeniedToAdministratorsAsync(Privobex.Security.BuildMasterSecuredTask.Releases_ManageRelease, app.Id, null, () => client.GetAsync("/releases?ApplicationId=" + app.Id));

            Assert.Contains("Filtered Pipeline", allowed);
            Assert.False(denied.IsSuccessStatusCode);
            Assert.DoesNotContain("Filtered Pipeline", await denied.Content.ReadAsStringAsync());
        }

        /// <summary>The delete-note page checks managing releases in the application of the release or build whose note it deletes: a user who may manage only that application's releases gets past it, one denied there does not.</summary>
        [Fact]
        public async Task TheDeleteNotePageChecksManagingReleasesInTheNotesApplication()
        {
            var app = CreateApplication("Release Note Denied App", "Rel");
            Privobex.BuildMaster.API.Releases.CreateRelease(app.Id, "Rel", "1.0", null);
            var release = DB.Releases_GetReleaseSlim(app.Id, "1.0").Release_Id;
            var build = (await BuildModel.CreateAdHocBuildAsync(app.Id, null, null, null)).BuildId;
            // A new user is created with a password and granted a role holding only the release
            // management task, on this application only.
            DB.Users_CreateOrUpdateUser("noah", "Noah", null, "<groups></groups>");
            Privobex.BuildMaster.Extensibility.UserDirectories.BuiltInDirectory.SetPassword("noah", "noah-pw");
            DB.Security_AddPrivilege(null, "noah", "U", DB.Security_CreateOrUpdateRole(null, "Release Notes", null, ((int)Privobex.Security.BuildMasterSecuredTask.Releases_ManageRelease).ToString()), null, app.Id, null, "G");
            // Invalidated so the new privilege takes effect for the next requests.
            Privobex.Security.UserContext.InvalidateCache();
            using var manager = host.CreateClient();
            // The user logs in through the log-in page on its own client. The administrator uses a
            // separate signed-in client below.
            await TestHost.PostBackAsync(manager, "/log-in", "Log In", "noah", "noah-pw");
            using var client = await host.SignInAdministratorAsync();

            // The user requests the release's note page with exactly the privilege the page
            // checks.
            var managed = await manager.GetAsync(DeleteReleaseNotePage.BuildUrl(1, release));
            // Both the release and the build variant of the page are requested while the task is
            // denied, so both paths through the check are covered.
            var (ofRelease, ofBuild) = await ScriptPagesTests.DeniedToAdministratorsAsync(Privobex.Security.BuildMasterSecuredTask.Releases_ManageRelease, app.Id, null,
                async () => (await client.GetAsync(DeleteReleaseNotePage.BuildUrl(1, release)), await client.GetAsync(DeleteReleaseNotePage.BuildUrl(1, buildId: build))));

            // Only Forbidden is ruled out here, so any other status counts as getting past the
            // check.
            Assert.NotEqual(System.Net.HttpStatusCode.Forbidden, managed.StatusCode);
            Assert.Equal(System.Net.HttpStatusCode.Forbidden, ofRelease.StatusCode);
            Assert.Equal(System.Net.HttpStatusCode.Forbidden, ofBuild.StatusCode);
        }

        /// <summary>The release deployables list loads for a release number that has no release yet.</summary>
        [Fact]
        public async Task TheReleaseDeployablesListLoadsForAReleaseNumberThatIsNotThereYet()
        {
            var app = CreateApplication("Release Deployables App", "Rel");
            using var client = host.CreateBehindLicenceCheckClient();

            // Posts straight to the control's endpoint, built from the control type's full name,
            // for release 9.9, which was never created.
            var response = await client.PostAsync($"/0x44/BuildMaster.WebApplication/{typeof(ReleaseDeployablesList).FullName}/GetReleaseDeployables?applicationId={app.Id}&releaseNumber=9.9", null);

            Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task APipelineIsRenamedWithItsReleasesAndATakenNameIsRefused()
        {
            var app = CreateApplication("Rename Pipeline App", "Alpha", "Beta");
            Privobex.BuildMaster.API.Releases.CreateRelease(app.Id, "Alpha", "1.0", null);
            var rename = RenamePipelinePage.BuildUrl(RaftItemId.Parse(RaftItemType.Pipeline, app, "Alpha"));
            using var client = host.CreateBehindLicenceCheckClient();

            // Beta is taken by the second pipeline, so this rename is refused. The one to Gamma
            // that follows is free.
            var taken = await TestHost.PostBackAsync(client, rename, "Rename Pipeline", "Beta", "checked", "checked");
            var renamed = await TestHost.PostBackAsync(client, rename, "Rename Pipeline", "Gamma", "checked", "checked");

            Assert.Contains("Beta already exists", await taken.Content.ReadAsStringAsync());
            Assert.Equal(System.Net.HttpStatusCode.OK, renamed.StatusCode);
            // The release created on Alpha now names Gamma, so the rename carried its releases
            // along.
            Assert.Equal("Gamma", DB.Releases_GetReleaseSlim(app.Id, "1.0").Pipeline_Name);
            Assert.True(PipelineCache.GetPipeline(RaftItemId.Parse(RaftItemType.Pipeline, app, "Gamma")).Exists);
            // After the rename only the new name exists; Alpha is gone.
            Assert.False(PipelineCache.GetPipeline(RaftItemId.Parse(RaftItemType.Pipeline, app, "Alpha")).Exists);
        }

        [Fact]
        public async Task SavingAReleaseWithNoTargetDateKeepsItsPipelineAndSetsNoDate()
        {
            var app = CreateApplication("Release Edit App", "Alpha", "Beta");
            // The release uses the second of the two pipelines, so the assertion below can tell
            // whether its pipeline was kept.
            Privobex.BuildMaster.API.Releases.CreateRelease(app.Id, "Beta", "1.0", null);
            var release = DB.Releases_GetReleaseSlim(app.Id, "1.0").Release_Id;
            using var client = host.CreateBehindLicenceCheckClient();

            // Only the name field is posted and the target date is left out.
            var saved = await TestHost.PostBackAsync(client, EditReleasePage.BuildUrl(app.Id, release), "Save Release", "First");

            Assert.Equal(System.Net.HttpStatusCode.OK, saved.StatusCode);
            Assert.Equal(("Beta", "First"), (DB.Releases_GetReleaseSlim(app.Id, "1.0").Pipeline_Name, DB.Releases_GetReleaseSlim(app.Id, "1.0").Release_Name));
            // No target date is stored for the release.
            Assert.Empty(DB.Releases_GetReleaseTargetDates(release));
        }

        [Fact]
        public async Task TwoBuildsAreListedAndAMissingArtifactIsNotFound()
        {
            var app = CreateApplication("Builds App");
            var first = await BuildModel.CreateAdHocBuildAsync(app.Id, null, null, null);
            var second = await BuildModel.CreateAdHocBuildAsync(app.Id, null, null, null);
            using var client = host.CreateBehindLicenceCheckClient();

            var list = await client.GetStringAsync(ListBuildsPage.BuildUrl(app));
            var overview = await client.GetAsync(BuildOverviewPage.BuildUrl(app, second.BuildId));
            // The artifact name "missing" was never uploaded, so the download must answer 404
            // rather than fail.
            var download = await client.GetAsync(ArtifactDownloadHandler.BuildUrl(app.Id, null, first.Build.Build_Number, "missing"));

            // The builds list shows each build number prefixed with "#".
            Assert.Contains("#" + first.Build.Build_Number, list);
            Assert.Contains("#" + second.Build.Build_Number, list);
            Assert.Equal(System.Net.HttpStatusCode.OK, overview.StatusCode);
            Assert.Equal(System.Net.HttpStatusCode.NotFound, download.StatusCode);
        }

        [Fact]
        public async Task TheMigrationPageCountsTemplatesAndTheirConflictsWithoutMergingThem()
        {
            var app = CreateApplication("Migration App", "Rel");
            // Plain declares Ticket. The pipeline then gains Env described "where", while Odd
            // declares Env described "elsewhere", so the two definitions of Env conflict.
            RaftItems.WriteItem(RaftItemType.ReleaseTemplate, app, "Plain", new ReleaseTemplate { Pipeline = "Rel", TemplateVariables = [new() { Name = "Ticket" }] }.ToJson());
            var pipeline = Pipeline.LoadFromRaft(RaftItemId.Parse(RaftItemType.Pipeline, app, "Rel")).Pipeline;
            pipeline.TemplateVariables.Add(new TemplateVariable { Name = "Env", Description = "where" });
            RaftItems.WriteItem(RaftItemType.Pipeline, app, "Rel", pipeline.ToJson());
            RaftItems.WriteItem(RaftItemType.ReleaseTemplate, app, "Odd", new ReleaseTemplate { Pipeline = "Rel", TemplateVariables = [new() { Name = "Env", Description = "elsewhere" }] }.ToJson());
            using var client = host.CreateBehindLicenceCheckClient();

            // Only opening the page is tested here: it reports conflicts but must not migrate
            // anything.
            var page = await client.GetStringAsync(MigrateReleaseTemplatesPage.BuildUrl() + "?HideInfo=true");

            Assert.Contains("Release Templates may have conflicting variables", page);
            Assert.Equal(["Odd", "Plain"], RaftItems.GetItems(app, RaftItemType.ReleaseTemplate).Select(i => i.ItemName).Order());
            // Ticket was never merged into the pipeline's variables, and both templates are still
            // present.
            Assert.DoesNotContain(Pipeline.LoadFromRaft(RaftItemId.Parse(RaftItemType.Pipeline, app, "Rel")).Pipeline.TemplateVariables, v => v.Name == "Ticket");
        }

        [Fact]
        public async Task TheMigrationsTargetLinkKeepsTheChosenApplications()
        {
            var app = CreateApplication("Migration Target App", "Rel");
            RaftItems.WriteItem(RaftItemType.ReleaseTemplate, app, "Plain", new ReleaseTemplate { Pipeline = "Rel" }.ToJson());
            using var client = host.CreateBehindLicenceCheckClient();

            // ApplicationIds=[id] limits the migration to this application, and the page names it
            // in its summary.
            var page = await client.GetStringAsync(MigrateReleaseTemplatesPage.BuildUrl() + $"?HideInfo=true&ApplicationIds=[{app.Id}]");
            // The link after [change] is HTML-encoded in the page, so it is decoded before being
            // requested.
            var change = await client.GetStringAsync(System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Match(page, "href=\"([^\"]+)\">\\[change\\]").Groups[1].Value));

            Assert.Contains("Applications: Migration Target App", page);
            // The change page must open with "specific" applications chosen rather than its
            // default.
            Assert.Contains("<option value=\"specific\" selected", change);
        }

        /// <summary>A user who administers only an application is offered the migration of its templates, but not of the global ones.</summary>
        [Fact]
        public async Task TheGlobalTemplatesAreNotOfferedForMigrationToAnApplicationsAdministrator()
        {
            var app = CreateApplication("Migration Admin App", "Rel");
            RaftItems.WriteItem(RaftItemType.ReleaseTemplate, app, "Plain", new ReleaseTemplate { Pipeline = "Rel" }.ToJson());
            var url = MigrateReleaseTemplatesPage.BuildUrl() + $"?HideInfo=true&ApplicationIds=[{app.Id}]";
            using var client = host.CreateBehindLicenceCheckClient();

            // the administrators' privilege is narrowed to the application while the pages are asked for
            var everywhere = DB.Security_GetPrivileges().Single(p => p.Principal_Name == "Administrators" && p.Role_Name == "Administer");
            await DB.Security_RemovePrivilegeAsync(everywhere.Privilege_Id);
            DB.Security_AddPrivilege(null, "Administrators", "G", everywhere.Role_Id, null, app.Id, null, "G");
            Privobex.Security.UserContext.InvalidateCache();
            string appOnly, withGlobal;
            try
            {
                appOnly = await client.GetStringAsync(url);
                withGlobal = await (await client.GetAsync(url + "&Global=true")).Content.ReadAsStringAsync();
            }
            finally
            {
                // Restores the global privilege whether or not the requests succeeded, before any
                // assertion runs, so a failure cannot leave the narrowed privilege for other
                // tests.
                await DB.Security_RemovePrivilegeAsync(DB.Security_GetPrivileges().Single(p => p.Principal_Name == "Administrators" && p.Role_Name == "Administer").Privilege_Id);
                DB.Security_AddPrivilege(null, "Administrators", "G", everywhere.Role_Id, null, null, null, "G");
                Privobex.Security.UserContext.InvalidateCache();
            }

            Assert.Contains("Run Migration", appOnly);
            // The same narrowed user asking with Global=true is not offered the migration.
            Assert.DoesNotContain("Run Migration", withGlobal);
        }

        [Fact]
        public async Task TwoVersionsOfARaftItemAreComparedInTheCodeEditorThatThePageLoads()
        {
            var app = CreateApplication("Raft Compare App");
            RaftItems.WriteItem(RaftItemType.Script, app, "Deploy.otter", "Log-Information one;");
            // Writing the same item twice gives it versions 1 and 2, which the compare page is
            // asked for.
            RaftItems.WriteItem(RaftItemType.Script, app, "Deploy.otter", "Log-Information two;");
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync(CompareRaftItemVersionsPage.BuildUrl(RaftItemId.Parse(RaftItemType.Script, app, "Deploy.otter"), "1", "2"));
            // The loader script and the editor's base path are taken from the page, so the files
            // checked are the ones the page loads.
            var loader = await client.GetAsync(System.Text.RegularExpressions.Regex.Match(page, "<script src=\"([^\"]+/loader\\.js)\"").Groups[1].Value);
            var editor = await client.GetAsync(System.Text.RegularExpressions.Regex.Match(page, "paths: \\{ vs: '([^']+)'").Groups[1].Value + "/editor/editor.main.js");

            // The first version's text is passed to the editor as a model.
            Assert.Contains("createModel('Log-Information one;'", page);
            Assert.Equal(System.Net.HttpStatusCode.OK, loader.StatusCode);
            Assert.Equal(System.Net.HttpStatusCode.OK, editor.StatusCode);
        }

        /// <summary>The listener, gate requirement and template variable pages offer the stand-in extension's listeners, requirement and dynamic list.</summary>
        [Fact]
        public async Task TheListenerGateAndVariablePagesOfferTheStandInExtensionsTypes()
        {
            var pipeline = RaftItemId.Parse(RaftItemType.Pipeline, CreateApplication("Extension Types App", "Alpha"), "Alpha");
            using var client = host.CreateBehindLicenceCheckClient();
            // Waits for extensions to finish loading before requesting pages that list extension
            // types.
            await Privobex.BuildMaster.Extensibility.ExtensionsManager.WaitForInitializationAsync();

            var listeners = await client.GetStringAsync("/event/listeners/new");
            var requirements = await client.GetStringAsync(Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines.Gates.SelectStageRequirementPage.BuildUrl(pipeline, "Integration"));
            var variable = await client.GetStringAsync(EditPipelineTemplateVariablePage.PromptPage.BuildUrl(pipeline, null, null));

            Assert.Contains("Run OtterScript", listeners);
            Assert.Contains("Send Email", listeners);
            Assert.Contains("Artifact Exists", requirements);
            // The dynamic list type is offered under a Git option group, identified by its type
            // name.
            Assert.Matches("<optgroup label=\"Git\">\\s*<option value=\"[^\"]*GitBranchListVariableType,PrivobexCore\"", variable);
        }

        /// <summary>
        /// Writes the pipeline JSON under the given name, clears the pipeline cache so pages read
        /// the new content, and returns the item's id.
        /// </summary>
        private static RaftItemId WritePipeline(ApplicationId app, string name, Pipeline pipeline)
        {
            RaftItems.WriteItem(RaftItemType.Pipeline, app, name, pipeline.ToJson());
            PipelineCache.InvalidateAll();
            return RaftItemId.Parse(RaftItemType.Pipeline, app, name);
        }

        /// <summary>
        /// Reads the editor's working copy of the pipeline from temporary files, decodes it as
        /// UTF-8 and parses it. Single() fails if there is no working file for the id, or more than
        /// one.
        /// </summary>
        private static Pipeline WorkingPipeline(RaftItemId id) =>
            Pipeline.CreateFromJson(id, System.Text.Encoding.UTF8.GetString(DB.TemporaryFiles_GetFiles().Single(t => t.File_Name == PipelineEditorPage.GetWorkingFilePath(id)).Content_Bytes));

        [Fact]
        public async Task CopyingAsAGlobalPipelineRefusesTheNameOfAnExistingGlobalPipeline()
        {
            var app = CreateApplication("Copy Global App", "Alpha");
            var global = WritePipeline(ApplicationId.Global, "SharedDeploy", new Pipeline { Stages = { new() { Name = "Production" } } });
            using var client = host.CreateBehindLicenceCheckClient();

            // Posts Alpha as the pipeline to copy and SharedDeploy as the new global name, which
            // is already taken.
            var response = await ApplicationPagesTests.PostFormAsync(client, CopyPipelinePage.BuildUrl(app, true), "Clone Pipeline", "Alpha", "SharedDeploy");
            var page = await response.Content.ReadAsStringAsync();
            // A refused copy must not start a working file for the global pipeline's id.
            var copied = DB.TemporaryFiles_GetFiles().Any(t => t.File_Name == PipelineEditorPage.GetWorkingFilePath(global));
            // the other tests' applications are offered global pipelines too
            RaftItems.DeleteItem(global);
            // Cleared after the deletion, so later pages no longer offer the removed pipeline.
            PipelineCache.InvalidateAll();

            Assert.Contains("global::SharedDeploy already exists", page);
            Assert.False(copied);
        }

        [Fact]
        public async Task SavingTheExecutionModeOfAStageThatIsNotThereClosesTheDialog()
        {
            var app = CreateApplication("Execution Mode App", "Alpha");
            using var client = host.CreateBehindLicenceCheckClient();

            // "Staging" is not one of the pipeline's stages (Integration and Production), yet
            // saving must still return OK.
            var response = await ApplicationPagesTests.PostFormAsync(client, EditPipelineStageExecutionModePage.BuildUrl(RaftItemId.Parse(RaftItemType.Pipeline, app, "Alpha"), "Staging"), "Save Stage", "Sequential");

            Assert.Equal(System.Net.HttpStatusCode.OK, response.StatusCode);
        }

        [Fact]
        public async Task UncheckingSensitiveOnAConstantClearsIt()
        {
            var pipeline = new Pipeline { Stages = { new() { Name = "Integration" } } };
            // A constant that starts out sensitive, so the save below has something to clear.
            pipeline.TemplateVariables.Add(new TemplateVariable { Name = "Token", Type = Privobex.Extensibility.VariableTemplates.VariableTemplateType.Constant, InitialValue = "abc", Sensitive = true, Usage = TemplateVariableUsage.Deploy });
            var id = WritePipeline(CreateApplication("Sensitive Constant App"), "Alpha", pipeline);
            using var client = host.CreateBehindLicenceCheckClient();

            // The trailing form fields are posted empty, so the sensitive box arrives unchecked.
            await ApplicationPagesTests.PostFormAsync(client, EditPipelineTemplateVariablePage.ConstantPage.BuildUrl(id, null, 0), "Save Changes", "Token", "abc", "", "", "", "");

            Assert.False(WorkingPipeline(id).TemplateVariables.Single().Sensitive);
        }

        [Fact]
        public async Task AUserApprovalChangedToAGroupApprovalIsMovedToTheGroupApprovals()
        {
            var pipeline = new Pipeline { Stages = { new() { Name = "Integration" } } };
            pipeline.Stages[0].Gate.UserApprovals.Add(new UserApproval { Name = "Admin", Description = "Admin signs off" });
            var id = WritePipeline(CreateApplication("Approval Type App"), "Alpha", pipeline);
            using var client = host.CreateBehindLicenceCheckClient();

            // The approval at index 0 is saved with the type "group" and the group Administrators.
            var response = await ApplicationPagesTests.PostFormAsync(client, EditManualApprovalPage.BuildUrl(id, "Integration", 0, false), "Save", "group", "Admin", "Administrators", "Administrators sign off");

            Assert.Equal(System.Net.HttpStatusCode.OK, response.StatusCode);
            var gate = WorkingPipeline(id).Stages[0].Gate;
            // The approval must move rather than be copied: the user list ends up empty and the
            // group list holds it.
            Assert.Empty(gate.UserApprovals);
            Assert.Equal("Administrators", Assert.Single(gate.GroupApprovals).Name);
        }

        [Fact]
        public async Task DeletingTheUnstableDependenciesRequirementKeepsTheNoncompliantPackagesOne()
        {
            var pipeline = new Pipeline { Stages = { new() { Name = "Integration" } } };
            pipeline.Stages[0].Gate.AutomatedChecks.PackageOpenIssues = true;
            pipeline.Stages[0].Gate.AutomatedChecks.PackageUnstable = true;
            var id = WritePipeline(CreateApplication("Package Checks App"), "Alpha", pipeline);
            using var client = host.CreateBehindLicenceCheckClient();

            var overview = await client.GetStringAsync(PipelineOverviewPage.BuildUrl(id, null));
            // Finds the first AhWeb.Action URL after the unstable dependencies text. Singleline
            // lets .*? span lines, and the URL is HTML-decoded before it is posted.
            var delete = System.Text.RegularExpressions.Regex.Match(overview, "No unstable \\(prerelease\\) dependencies.*?AhWeb\\.Action\\(&quot;(.*?)&quot;", System.Text.RegularExpressions.RegexOptions.Singleline).Groups[1].Value;
            await client.PostAsync(System.Net.WebUtility.HtmlDecode(delete), null);
            var checks = WorkingPipeline(id).Stages[0].Gate.AutomatedChecks;

            Assert.False(checks.PackageUnstable);
            // Only the unstable dependencies check is cleared; the open issues check is kept.
            Assert.True(checks.PackageOpenIssues);
        }

        [Fact]
        public async Task TheGateApprovalEditorOpensWithTheStoredUserChosen()
        {
            var pipeline = new Pipeline { Stages = { new() { Name = "Integration" } } };
            pipeline.Stages[0].Gate.UserApprovals.Add(new UserApproval { Name = "Admin", Description = "Admin signs off" });
            var id = WritePipeline(CreateApplication("Gate Approval App"), "Alpha", pipeline);
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync(Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines.Gates.EditManualApprovalPage.BuildUrl(id, "Integration", 0, false));

            // The editor opens with the stored approver Admin as the selected option.
            Assert.Contains("<option value=\"Admin\" selected", page);
        }
    }
}
