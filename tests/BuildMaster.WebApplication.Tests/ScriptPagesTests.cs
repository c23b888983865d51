/*
 * Drives the web application's script, asset, script template, text template, configuration file,
 * change script and issue source pages over HTTP through a client from the shared TestHost. Each
 * test then checks the result in the returned HTML, in the raft items read through RaftItems, or
 * in rows read through the DB data layer. Most tests start with CreateApplicationAsync, so the
 * items they write live under an application of their own, even though every test in the
 * "WebApplication" collection shares one host and database. Form posts go through
 * ApplicationPagesTests.PostFormAsync, and deployments a page queues are run with
 * ApplicationPagesTests.RunQueuedAsync before the file on disk is read. Privilege tests wrap their
 * requests in DeniedToAdministratorsAsync, which adds a denial and removes it again afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Agents.Local;
using Privobex.BuildMaster.PlanExecuter;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.ChangeScripts;
using Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles;
using Privobex.BuildMaster.Web.WebApplication.Pages.OtterScriptEditor;
using Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;
using Privobex.BuildMaster.Web.WebApplication.Pages.Scripts;
using Privobex.BuildMaster.Web.WebApplication.Pages.TextTemplates;
using Privobex.ExecutionEngine.Parser;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Serialization;
using Xunit;

namespace BuildMaster.WebApplication.Tests
{
    /// <summary>The script, text template, configuration file, change script and issue source pages behind the licence check.</summary>
    [Collection("WebApplication")]
    public sealed class ScriptPagesTests(TestHost host)
    {
        /// <summary>
        /// Posts "Build", then "Deploy", then "Build" again, so only the third post meets a taken
        /// name. The list must still show both scripts. The rename is checked on both ids: the old
        /// one is gone and the new one exists. The delete is checked on the renamed id.
        /// </summary>
        [Fact]
        public async Task AScriptIsCreatedListedRenamedAndDeletedAndATakenNameIsRefused()
        {
            // A fresh application gives this test its own item namespace, so names such as "Build"
            // cannot meet items written by other tests.
            var app = await CreateApplicationAsync("Scripts App");
            using var client = host.CreateBehindLicenceCheckClient();
            var create = CreateScriptPage.BuildUrl(RaftItemType.OtterScript, null, default, app);

            await ApplicationPagesTests.PostFormAsync(client, create, "Create a Blank OtterScript", "Build");
            await ApplicationPagesTests.PostFormAsync(client, create, "Create a Blank OtterScript", "Deploy");
            // The refusal is checked as text in the response body, so the body of the third
            // response is read rather than only awaited.
            var refused = await (await ApplicationPagesTests.PostFormAsync(client, create, "Create a Blank OtterScript", "Build")).Content.ReadAsStringAsync();
            Assert.Contains("A script with this name already exists.", refused);
            var list = await client.GetStringAsync(ListScriptsPage.BuildUrl(app));
            Assert.Contains("Build", list);
            Assert.Contains("Deploy", list);

            // Addresses the script the way the pages do: the default raft, this application, the
            // OtterScript type and the name as typed.
            var build = new RaftItemId(RaftId.DefaultRaftId, app, RaftItemType.OtterScript, "Build");
            await ApplicationPagesTests.PostFormAsync(client, RenameScriptPage.BuildUrl(build), "Rename Script", "Package");
            Assert.False(RaftItems.GetItem(build).Exists);
            var package = new RaftItemId(RaftId.DefaultRaftId, app, RaftItemType.OtterScript, "Package");
            Assert.True(RaftItems.GetItem(package).Exists);

            await ApplicationPagesTests.PostFormAsync(client, DeleteScriptPage.BuildUrl(package), "Delete Script");
            Assert.False(RaftItems.GetItem(package).Exists);
        }

        /// <summary>
        /// Script-type items carry their extension in the item name. Renaming "deploy.ps1" to the
        /// bare name "deploy2" therefore clashes with "deploy2.ps1" and is refused. The free name
        /// "deploy3" is accepted and comes out as "deploy3.ps1".
        /// </summary>
        [Fact]
        public async Task RenamingAScriptToTheBareNameOfAnotherScriptWithItsExtensionIsRefusedAndToAFreeOneKeepsTheExtension()
        {
            var app = await CreateApplicationAsync("Scripts Rename Extension");
            // Both scripts are written straight through RaftItems, so the rename page is the only
            // page code this test runs.
            RaftItems.WriteItem(RaftItemType.Script, app, "deploy.ps1", "Write-Host one");
            RaftItems.WriteItem(RaftItemType.Script, app, "deploy2.ps1", "Write-Host two");
            using var client = host.CreateBehindLicenceCheckClient();
            var deploy = new RaftItemId(RaftId.DefaultRaftId, app, RaftItemType.Script, "deploy.ps1");

            // "deploy2" is typed without an extension, so the clash is only found if the page adds
            // ".ps1" before it looks the name up.
            var refused = await (await ApplicationPagesTests.PostFormAsync(client, RenameScriptPage.BuildUrl(deploy), "Rename Script", "deploy2")).Content.ReadAsStringAsync();

            Assert.Contains("A Script with that name already exists.", refused);
            // Both texts are checked after the refusal: the source must not have moved, and the
            // existing "deploy2.ps1" must not have been overwritten.
            Assert.Equal("Write-Host one", RaftItems.GetItem(deploy).Item.ReadAllText());
            Assert.Equal("Write-Host two", RaftItems.GetItem(RaftItemType.Script, app, "deploy2.ps1").Item.ReadAllText());

            // This rename goes through, and the next assertion looks for "deploy3.ps1", showing
            // that the original extension was carried onto the bare new name.
            await ApplicationPagesTests.PostFormAsync(client, RenameScriptPage.BuildUrl(deploy), "Rename Script", "deploy3");
            Assert.Equal("Write-Host one", RaftItems.GetItem(RaftItemType.Script, app, "deploy3.ps1").Item.ReadAllText());
        }

        /// <summary>
        /// Assets are uploaded as raw bytes through the fine-uploader handler. Each one's
        /// edit-script link is then found on the scripts list and downloaded, and the bytes must
        /// match exactly.
        /// </summary>
        [Fact]
        public async Task TwoUploadedAssetsAreListedAndDownloadAsTheyWereUploaded()
        {
            var app = await CreateApplicationAsync("Assets App");
            using var client = host.CreateBehindLicenceCheckClient();
            // The byte values include 0 and 255, so any text decoding or re-encoding on the upload
            // or download path would change the content and fail the comparison.
            var assets = new[] { ("logo.png", new byte[] { 0x89, 0x50, 0x4E, 0x47, 0, 255, 13, 10 }), ("tools.zip", new byte[] { 0x50, 0x4B, 3, 4, 0, 1, 2 }) };

            foreach (var (name, bytes) in assets)
                await client.PostAsync($"/handlers/fine-uploader?ApplicationId={app}&qqfilename={name}", new System.Net.Http.ByteArrayContent(bytes));
            var list = await client.GetStringAsync(ListScriptsPage.BuildUrl(app));

            foreach (var (name, bytes) in assets)
            {
                // Captures the href of the first /scripts/edit-script link whose URL contains the
                // asset's name. HtmlDecode turns "&amp;" in the attribute back into "&" before the
                // link is requested. If nothing matches, Groups[1].Value is empty and the download
                // that follows fails.
                var link = WebUtility.HtmlDecode(Regex.Match(list, "href=\"(/scripts/edit-script[^\"]*" + name + "[^\"]*)\"").Groups[1].Value);
                Assert.Equal(bytes, await client.GetByteArrayAsync(link));
            }
        }

        /// <summary>
        /// The picker page hands its search endpoint to its script as the third argument of
        /// AddScript.Init. The test pulls that URL out of the page and searches it for "template",
        /// expecting the text template editor but not the OtterScript module one.
        /// </summary>
        [Fact]
        public async Task TheAddScriptPickerListsTheEditorsThatMatchTheSearch()
        {
            var app = await CreateApplicationAsync("Add Script App");
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync(AddScriptPage.BuildUrl(null, default, applicationId: app));
            // The page's client script is fetched separately, to check that it is served and
            // defines AddScript.
            var script = await client.GetStringAsync("/pages/scripts/addscriptpage.cs.js");
            // The first two quoted arguments of AddScript.Init are skipped and the third, which
            // must not be empty, is captured as the search URL.
            var results = Regex.Match(page, "AddScript.Init\\('[^']*', '[^']*', '([^']+)'").Groups[1].Value;
            // The search string and the application id are added as query values to whatever URL
            // the page gave.
            var found = await client.GetStringAsync(results + "?SearchString=template&applicationId=" + app);

            Assert.Contains("AddScript", script);
            Assert.Contains("Text Template", found);
            Assert.DoesNotContain("OtterScript Module", found);
        }

        /// <summary>
        /// One broken script is opened in both editors. Each editor must report the parse error
        /// with the line it falls on.
        /// </summary>
        [Fact]
        public async Task APlanWithASyntaxErrorShowsTheLineOfTheErrorInBothEditors()
        {
            var app = await CreateApplicationAsync("Broken Plan App");
            var id = new RaftItemId(RaftId.DefaultRaftId, app, RaftItemType.OtterScript, "Broken");
            RaftItems.WriteItem(id, "Log-Information one;\nif $x == {\n");
            using var client = host.CreateBehindLicenceCheckClient();

            var text = await client.GetStringAsync(EditScriptPage2.BuildUrl(id));
            var visual = await client.GetStringAsync(VisualPlanEditor2Page.BuildUrl(id));

            Assert.Contains("Line 2: ", text);
            Assert.Contains("Line 2: ", visual);
        }

        /// <summary>
        /// Covers three paths in one test. The ".ps1" create page offers the PowerShell wording.
        /// Posting to the ".sh" create page makes "hello.sh". A "deploy.sh" uploaded through
        /// fine-uploader is stored as a Script item rather than as a binary asset.
        /// </summary>
        [Fact]
        public async Task ShellAndPowerShellScriptAssetsAreCreatedOnTheirPagesAndAnUploadedShellScriptIsAScript()
        {
            var app = await CreateApplicationAsync("Shell Scripts App");
            using var client = host.CreateBehindLicenceCheckClient();

            // The last argument picks the extension: the bare name "hello" posted to the ".sh"
            // page is expected as "hello.sh".
            var powerShell = await client.GetStringAsync(CreateScriptPage.BuildUrl(RaftItemType.Script, null, default, app, ".ps1"));
            await ApplicationPagesTests.PostFormAsync(client, CreateScriptPage.BuildUrl(RaftItemType.Script, null, default, app, ".sh"), "Create a Blank Shell Script", "hello");
            // Unlike the asset upload above, this one also passes an empty Path and RaftId=1. The
            // stored text is then read back as a Script item.
            await client.PostAsync($"/handlers/fine-uploader?Path=&RaftId=1&ApplicationId={app}&qqfilename=deploy.sh", new System.Net.Http.StringContent("echo deployed"));

            Assert.Contains(">Create a Blank PowerShell Script</a>", powerShell);
            Assert.True(RaftItems.GetItem(RaftItemType.Script, app, "hello.sh").Exists);
            // With the null-conditional, a missing item compares null with the expected text and
            // fails as an assertion instead of throwing.
            Assert.Equal("echo deployed", RaftItems.GetItem(RaftItemType.Script, app, "deploy.sh").Item?.ReadAllText());
        }

        /// <summary>
        /// "tally" is typed without its extension while "tally.sh" already exists, so the page must
        /// add ".sh" before checking for a clash. The existing text must survive the refusal, and
        /// the free name "other" must still be created.
        /// </summary>
        [Fact]
        public async Task AShellScriptNamedWithoutItsExtensionLikeAnExistingOneIsRefusedAndKeepsItsText()
        {
            var app = await CreateApplicationAsync("Taken Shell Name App");
            RaftItems.WriteItem(RaftItemType.Script, app, "tally.sh", "echo tally");
            using var client = host.CreateBehindLicenceCheckClient();
            var create = CreateScriptPage.BuildUrl(RaftItemType.Script, null, default, app, ".sh");

            var refused = await (await ApplicationPagesTests.PostFormAsync(client, create, "Create a Blank Shell Script", "tally")).Content.ReadAsStringAsync();
            // This second post shows that the page still creates scripts after a refusal, so the
            // refusal above comes from the clash and not from a broken page.
            await ApplicationPagesTests.PostFormAsync(client, create, "Create a Blank Shell Script", "other");

            Assert.Contains("A script with this name already exists.", refused);
            Assert.Equal("echo tally", RaftItems.GetItem(RaftItemType.Script, app, "tally.sh").Item?.ReadAllText());
            Assert.True(RaftItems.GetItem(RaftItemType.Script, app, "other.sh").Exists);
        }

        /// <summary>
        /// The visual editor renders each statement as an element with a data-osve-type attribute
        /// naming its kind. After a post with "remove", no LogStatement element is left on the page
        /// while the ForEachBlock element stays.
        /// </summary>
        [Fact]
        public async Task TheVisualEditorShowsEachStatementAsABlockAndRemovesOne()
        {
            var app = await CreateApplicationAsync("Visual App");
            var id = new RaftItemId(RaftId.DefaultRaftId, app, RaftItemType.OtterScript, "Visual");
            // One top-level Log-Information is followed by a foreach over a two-item list whose
            // body holds another Log-Information.
            RaftItems.WriteItem(id, "Log-Information first;\nforeach $x in @(a, b)\n{\n    Log-Information $x;\n}\n");
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync(VisualPlanEditor2Page.BuildUrl(id));
            Assert.Contains("data-osve-type=\"LogStatement\"", page);
            Assert.Contains("data-osve-type=\"ForEachBlock\"", page);

            // The page's form is posted with the single value "remove". The page is then requested
            // again, so the check reads the saved script rather than the post's response.
            await ApplicationPagesTests.PostFormAsync(client, VisualPlanEditor2Page.BuildUrl(id), "remove");
            page = await client.GetStringAsync(VisualPlanEditor2Page.BuildUrl(id));
            Assert.DoesNotContain("data-osve-type=\"LogStatement\"", page);
            Assert.Contains("data-osve-type=\"ForEachBlock\"", page);
        }

        /// <summary>
        /// The template name is posted on the create page. It must then exist as a TextTemplate
        /// item and show on the overview page.
        /// </summary>
        [Fact]
        public async Task ATextTemplateIsCreatedAndListed()
        {
            var app = await CreateApplicationAsync("Templates App");
            using var client = host.CreateBehindLicenceCheckClient();

            await ApplicationPagesTests.PostFormAsync(client, CreateTextTemplatePage.BuildUrl(app), "Create Text Template", "welcome-mail");

            Assert.True(RaftItems.GetItem(RaftItemType.TextTemplate, app, "welcome-mail").Exists);
            Assert.Contains("welcome-mail", await client.GetStringAsync(TextTemplatesOverviewPage.BuildUrl(app)));
        }

        /// <summary>
        /// A file gets a "Test" and a "Prod" instance with different contents. Before deploying,
        /// the deploy page reports that the target does not exist on the server. The post queues a
        /// deployment and RunQueuedAsync runs it. The target must then hold Prod's text, and the
        /// history page must name the server.
        /// </summary>
        [Fact]
        public async Task AConfigurationFileVersionIsDeployedToAServerThroughTheDeployPage()
        {
            var app = await CreateApplicationAsync("Config App");
            // The create call returns a nullable id, and .Value is the new file's id that the
            // later calls key on.
            var fileId = (await DB.ConfigurationFiles_CreateConfigurationFileAsync(app, "web.config")).Value;
            await DB.ConfigurationFiles_CreateConfigurationFileInstanceAsync(fileId, "Test", null, fileContents: "<config a=\"1\"/>");
            await DB.ConfigurationFiles_CreateConfigurationFileInstanceAsync(fileId, "Prod", null, fileContents: "<config a=\"2\"/>");
            // The server's agent is a LocalAgent stored as persisted-object XML. The deployment
            // therefore writes to this machine's file system, where File.ReadAllText can check it.
            var serverId = DB.Servers_CreateOrUpdateServer("config-local", Persistence.SerializeToPersistedObjectXml(new LocalAgent())).Value;
            // The target lies under the test database's data directory, in a folder this test does
            // not create.
            var path = Path.Combine(host.Database.DataDirectory, "config-deploy", "web.config");
            using var client = host.CreateBehindLicenceCheckClient();

            // Names the file, the "Prod" instance, version 2, the server and the target path. The
            // path is escaped because it is a full file system path placed in a query value.
            var deploy = $"/configuration-files/deploy?ConfigurationFileId={fileId}&InstanceName=Prod&VersionNumber=2&ServerId={serverId}&Path={Uri.EscapeDataString(path)}";
            Assert.Contains("Prod", await client.GetStringAsync(AllConfigurationFileVersionsPage.BuildUrl(app, fileId)));
            Assert.Contains("does not exist on config-local", await client.GetStringAsync(deploy));
            await ApplicationPagesTests.PostFormAsync(client, deploy, "Deploy Configuration File");
            // Runs the queued deployment whose name matches the button, so the file exists before
            // it is read.
            await ApplicationPagesTests.RunQueuedAsync("Deploy Configuration File");

            Assert.Equal("<config a=\"2\"/>", File.ReadAllText(path));
            Assert.Contains("config-local", await client.GetStringAsync(ConfigurationFileDeploymentHistoryPage.BuildUrl(app, fileId)));
        }

        /// <summary>The deploy page's last step refuses a server in an environment where deploying configuration files is denied, though the query string names it.</summary>
        [Fact]
        public async Task AConfigurationFileIsNotDeployedToAServerWhereDeployingIsDenied()
        {
            // The environment "Locked" is created here, and the server below is placed in it. The
            // denial can then be scoped to that environment alone, with no application.
            var app = await CreateApplicationAsync("Denied Config App");
            var fileId = (await DB.ConfigurationFiles_CreateConfigurationFileAsync(app, "denied.config")).Value;
            await DB.ConfigurationFiles_CreateConfigurationFileInstanceAsync(fileId, "Prod", null, fileContents: "a=1");
            int environment = DB.Environments_CreateOrUpdateEnvironment("Locked", null, null, null, null).Value;
            // The fifth argument carries the new environment's id as text, which places
            // "denied-local" in "Locked".
            var serverId = DB.Servers_CreateOrUpdateServer("denied-local", Persistence.SerializeToPersistedObjectXml(new LocalAgent()), null, null, environment.ToString()).Value;
            var path = Path.Combine(host.Database.DataDirectory, "denied-deploy", "denied.config");
            using var client = host.CreateBehindLicenceCheckClient();
            var deploy = $"/configuration-files/deploy?ConfigurationFileId={fileId}&InstanceName=Prod&ServerId={serverId}&Path={Uri.EscapeDataString(path)}";

            // The GET, the POST and the queued run all happen while the denial holds. The
            // privilege is only restored after anything the post queued has already run.
            var page = await DeniedToAdministratorsAsync(Privobex.Security.BuildMasterSecuredTask.ConfigurationFiles_DeployConfigurationFiles, null, environment, async () =>
            {
                var shown = await client.GetStringAsync(deploy);
                await ApplicationPagesTests.PostFormAsync(client, deploy, "Deploy Configuration File");
                await ApplicationPagesTests.RunQueuedAsync("Deploy Configuration File");
                return shown;
            });

            Assert.Contains("permission to deploy this instance to the selected server.", page);
            // The target file must not exist even after the queue ran, so the refusal also stopped
            // the write, not only the page text.
            Assert.False(File.Exists(path));
        }

        /// <summary>The versions page links a first version's instance to its view page for a user who may view but not manage configuration files.</summary>
        [Fact]
        public async Task TheVersionsPageLinksAFirstVersionToAUserWhoMayOnlyViewConfigurationFiles()
        {
            var app = await CreateApplicationAsync("Viewed Config App");
            var fileId = (await DB.ConfigurationFiles_CreateConfigurationFileAsync(app, "viewed.config")).Value;
            await DB.ConfigurationFiles_CreateConfigurationFileInstanceAsync(fileId, "Prod", null, fileContents: "a=1");
            using var client = host.CreateBehindLicenceCheckClient();

            // Only managing is denied, scoped to this application. Viewing stays as the
            // Administrators already have it, and the versions page must still link the "Prod"
            // instance.
            var page = await DeniedToAdministratorsAsync(Privobex.Security.BuildMasterSecuredTask.ConfigurationFiles_ManageConfigurationFiles, app, null,
                () => client.GetStringAsync(AllConfigurationFileVersionsPage.BuildUrl(app, fileId)));

            Assert.Contains(">Prod</a>", page);
        }

        /// <summary>The configuration files list's AJAX method gives nothing of an application whose configuration files the user may not view.</summary>
        [Fact]
        public async Task TheConfigurationFilesOfAnApplicationWhereViewingIsDeniedAreNotListed()
        {
            var app = await CreateApplicationAsync("Hidden Config App");
            await DB.ConfigurationFiles_CreateConfigurationFileAsync(app, "hidden.config");
            using var client = host.CreateBehindLicenceCheckClient();

            // Calls the list's AJAX method directly on the route built from ConfigFileList's full
            // type name. It uses the same query values the list sends, with includeInactive set so
            // that no file is filtered out for being inactive.
            var response = await DeniedToAdministratorsAsync(Privobex.Security.BuildMasterSecuredTask.ConfigurationFiles_ViewConfigurationFiles, app, null,
                () => client.PostAsync($"/0x44/BuildMaster.WebApplication/{typeof(ConfigFileList).FullName}/GetConfigFiles?applicationId={app}&includeInactive=true&configurationFileConfigTypeCode=", null));

            // The denial shows as a failed status, and the body must not contain the file's name
            // either.
            Assert.False(response.IsSuccessStatusCode);
            Assert.DoesNotContain("hidden.config", await response.Content.ReadAsStringAsync());
        }

        /// <summary>Runs <paramref name="run"/> while the administrators are denied <paramref name="task"/> in the given application or environment, and lifts the denial afterwards.</summary>
        internal static async Task<T> DeniedToAdministratorsAsync<T>(Privobex.Security.BuildMasterSecuredTask task, int? applicationId, int? environmentId, Func<Task<T>> run)
        {
            // Creates a role whose task list is this task's numeric value as text. The role name
            // includes the task, so each task gets a role of its own. The returned id is used both
            // to attach the role and to find its privilege again.
            int role = DB.Security_CreateOrUpdateRole(null, "Denied " + task, null, ((int)task).ToString());
            // Attaches the role to the Administrators group as a denial. The application and
            // environment ids pass through as given, so the caller chooses the scope by which of
            // them it sets.
            DB.Security_AddPrivilege(null, "Administrators", "G", role, null, applicationId, environmentId, "D");
            // Clears cached user privileges. Without this, the requests inside run could still see
            // the grants as they were before the denial.
            Privobex.Security.UserContext.InvalidateCache();
            try
            {
                return await run();
            }
            finally
            {
                // Finds the privilege by its role id and removes it before the role it refers to
                // is deleted. Single throws if that role ends up with no privilege or with
                // several, which fails the test in cleanup.
                await DB.Security_RemovePrivilegeAsync(DB.Security_GetPrivileges().Single(p => p.Role_Id == role).Privilege_Id);
                DB.Security_DeleteRole(role);
                // Clears the cache again, so later tests in the collection see the Administrators'
                // privileges restored.
                Privobex.Security.UserContext.InvalidateCache();
            }
        }

        /// <summary>
        /// Creates a key/value file ("K") through the two-step wizard, then writes versions
        /// straight to the database. The "Template" instance holds "server=$Host:${Port}" and
        /// "Prod" holds the lines "Host=db1" and "Port=5432". Deploying Prod must write
        /// "server=db1:5432", so both the $Name and ${Name} forms are filled from Prod's keys.
        /// </summary>
        [Fact]
        public async Task AKeyValueConfigurationFileCreatedOnItsPageDeploysThroughItsTemplate()
        {
            var app = await CreateApplicationAsync("Key Value App");
            var serverId = DB.Servers_CreateOrUpdateServer("kv-local", Persistence.SerializeToPersistedObjectXml(new LocalAgent())).Value;
            var path = Path.Combine(host.Database.DataDirectory, "kv-deploy", "db.conf");
            using var client = host.CreateBehindLicenceCheckClient();

            // The first step names the instance "Prod". Its response is a redirect whose Location
            // header is the URL of the second step. The button text is matched with the »
            // character written as its HTML entity.
            var instances = await ApplicationPagesTests.PostFormAsync(client, CreateConfigurationFilePage.BuildUrl(app) + "&Step=EnterInstances&ConfigType=K", "Set File Options &#187;", "Prod");
            await ApplicationPagesTests.PostFormAsync(client, instances.Headers.Location.OriginalString, "Create Configuration File", "db.conf");
            // Assert.Single both requires exactly one file for the application and yields the id
            // that the versions are written under.
            var fileId = Assert.Single(DB.ConfigurationFiles_GetConfigurationFiles(app).ConfigurationFiles_Extended).ConfigurationFile_Id;
            // Builds one Version element: the instance name, and the text's UTF-8 bytes in base64
            // in File_Bytes. The saves below join several of these inside a ConfigFiles element.
            string version(string instance, string text) => $"<Version Instance_Name=\"{instance}\" File_Bytes=\"{Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text))}\"/>";
            DB.ConfigurationFiles_CreateConfigurationFileVersions(fileId, "<ConfigFiles>" + version("Template", "server=$Host:${Port}") + version("Prod", "Host=db1\nPort=5432") + "</ConfigFiles>");
            await ApplicationPagesTests.PostFormAsync(client, $"/configuration-files/deploy?ConfigurationFileId={fileId}&InstanceName=Prod&ServerId={serverId}&Path={Uri.EscapeDataString(path)}", "Deploy Configuration File");
            await ApplicationPagesTests.RunQueuedAsync("Deploy Configuration File");

            // The result is "server=" plus Prod's Host value "db1", a colon, and its Port value
            // "5432".
            Assert.Equal("server=db1:5432", File.ReadAllText(path));
        }

        /// <summary>The description entered in the configuration file wizard is saved with the file.</summary>
        [Fact]
        public async Task AConfigurationFileIsCreatedWithTheDescriptionEnteredInTheWizard()
        {
            // The same two wizard steps as above, with the description posted after the file name
            // on the second step.
            var app = await CreateApplicationAsync("Described Config App");
            using var client = host.CreateBehindLicenceCheckClient();

            var instances = await ApplicationPagesTests.PostFormAsync(client, CreateConfigurationFilePage.BuildUrl(app) + "&Step=EnterInstances&ConfigType=K", "Set File Options &#187;", "Prod");
            await ApplicationPagesTests.PostFormAsync(client, instances.Headers.Location.OriginalString, "Create Configuration File", "shop.conf", "Settings of the shop");

            Assert.Equal("Settings of the shop", Assert.Single(DB.ConfigurationFiles_GetConfigurationFiles(app).ConfigurationFiles_Extended).Description_Text);
        }

        /// <summary>
        /// Two environments are created, but only "Kept Instance" is posted. A first post with no
        /// instance must be refused, and the file that is then created must carry exactly that one
        /// instance.
        /// </summary>
        [Fact]
        public async Task AConfigurationFileIsCreatedWithTheInstancesLeftInItsBoxAndWithNoneIsRefused()
        {
            var app = await CreateApplicationAsync("Instances App");
            DB.Environments_CreateOrUpdateEnvironment("Kept Instance", null, null, null, null);
            DB.Environments_CreateOrUpdateEnvironment("Removed Instance", null, null, null, null);
            using var client = host.CreateBehindLicenceCheckClient();
            var url = CreateConfigurationFilePage.BuildUrl(app) + "&Step=EnterInstances";

            // Posts the instances step with no instance value, so the response must hold the
            // refusal text.
            var none = await (await ApplicationPagesTests.PostFormAsync(client, url, "Set File Options &#187;")).Content.ReadAsStringAsync();
            var instances = await ApplicationPagesTests.PostFormAsync(client, url, "Set File Options &#187;", "Kept Instance");
            await ApplicationPagesTests.PostFormAsync(client, instances.Headers.Location.OriginalString, "Create Configuration File", "kept.config");

            Assert.Contains("You must add one or more instances.", none);
            // Exactly one file shows that the refused post created nothing.
            Assert.Single(DB.ConfigurationFiles_GetConfigurationFiles(app).ConfigurationFiles_Extended);
            Assert.Equal("Kept Instance", Assert.Single(DB.ConfigurationFiles_GetConfigurationFileInstances(app)).Instance_Name);
        }

        /// <summary>
        /// Purging returns a script that closes the modal and carries a redirect. The test follows
        /// the redirect, finds the list's AJAX URL in that page, and asks it for the application's
        /// files, expecting the kept file but not the purged one.
        /// </summary>
        [Fact]
        public async Task PurgingAConfigurationFileFromItsEditorSendsTheEditorToTheListWithoutIt()
        {
            var app = await CreateApplicationAsync("Purge Config App");
            var purged = (await DB.ConfigurationFiles_CreateConfigurationFileAsync(app, "purged.config")).Value;
            await DB.ConfigurationFiles_CreateConfigurationFileAsync(app, "kept.config");
            using var client = host.CreateBehindLicenceCheckClient();

            var closed = await (await ApplicationPagesTests.PostFormAsync(client, PurgeConfigurationFilePage.BuildUrl(purged), "Purge purged.config")).Content.ReadAsStringAsync();
            // Inside an AhModal.Close({...}) call, captures the "redirect" value that comes before
            // the first closing parenthesis.
            var redirect = Regex.Match(closed, "AhModal.Close\\(\\{[^)]*\"redirect\":\"([^\"]+)\"").Groups[1].Value;
            // Posts applicationId and includeInactive=true to the list's AJAX URL. Including
            // inactive files means purged.config can only be missing because it is gone, not
            // because it is filtered.
            var files = await client.PostAsync(Regex.Match(await client.GetStringAsync(redirect), "\"ajaxUrl\":\"([^\"]+)\"").Groups[1].Value, new System.Net.Http.FormUrlEncodedContent(new System.Collections.Generic.Dictionary<string, string> { ["applicationId"] = app.ToString(), ["includeInactive"] = "true" }));
            var list = await files.Content.ReadAsStringAsync();

            // The redirect must equal the overview page's URL exactly.
            Assert.Equal(ConfigurationFileOverviewPage.BuildUrl(app), redirect);
            Assert.Contains("kept.config", list);
            Assert.DoesNotContain("purged.config", list);
        }

        /// <summary>
        /// Three saves: the first holds test-one and prod-one, the second only test-two, the third
        /// only prod-three. The compare link for version 3 must open and show the Prod text from
        /// before it, "prod-one", because the second save left Prod out. Test's view page must show
        /// its latest text, "test-two".
        /// </summary>
        [Fact]
        public async Task AnInstancesVersionOpensComparedWithItsVersionBeforeASaveThatLeftItOut()
        {
            var app = await CreateApplicationAsync("Compare App");
            var fileId = (await DB.ConfigurationFiles_CreateConfigurationFileAsync(app, "app.config")).Value;
            await DB.ConfigurationFiles_CreateConfigurationFileInstanceAsync(fileId, "Test", null);
            await DB.ConfigurationFiles_CreateConfigurationFileInstanceAsync(fileId, "Prod", null);
            // Each argument has the form "Instance=text" and is split at '='. For example,
            // "Test=test-one" gives Instance_Name "Test" with the UTF-8 bytes of "test-one" in
            // base64.
            string save(params string[] instances) => "<ConfigFiles>" + string.Concat(instances.Select(i => $"<Version Instance_Name=\"{i.Split('=')[0]}\" File_Bytes=\"{Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(i.Split('=')[1]))}\"/>")) + "</ConfigFiles>";
            DB.ConfigurationFiles_CreateConfigurationFileVersions(fileId, save("Test=test-one", "Prod=prod-one"));
            DB.ConfigurationFiles_CreateConfigurationFileVersions(fileId, save("Test=test-two"));
            DB.ConfigurationFiles_CreateConfigurationFileVersions(fileId, save("Prod=prod-three"));
            using var client = host.CreateBehindLicenceCheckClient();

            var versions = await client.GetStringAsync(AllConfigurationFileVersionsPage.BuildUrl(app, fileId));
            // Takes the first href on the versions page that points at a compare URL ending in
            // TargetVersion=3, HTML-decoded before the request.
            var compare = await client.GetAsync(WebUtility.HtmlDecode(Regex.Match(versions, "href=\"([^\"]*/compare\\?[^\"]*TargetVersion=3)\"").Groups[1].Value));
            var latest = await client.GetStringAsync(ViewConfigurationFilePage.BuildUrl(fileId, "Test"));

            Assert.Equal(HttpStatusCode.OK, compare.StatusCode);
            Assert.Contains("prod-one", await compare.Content.ReadAsStringAsync());
            Assert.Contains("test-two", latest);
        }

        /// <summary>
        /// The classic create-or-edit page must show its key/value templating help. Saving it with
        /// "settings.json" must store that as the file's path.
        /// </summary>
        [Fact]
        public async Task AClassicConfigurationFileIsCreatedOnItsPageWithTheTemplatingHelp()
        {
            var app = await CreateApplicationAsync("Classic Config App");
            using var client = host.CreateBehindLicenceCheckClient();
            var create = CreateOrEditConfigurationFilePage.BuildUrl(app);

            Assert.Contains("Key/value pairs", await client.GetStringAsync(create));
            await ApplicationPagesTests.PostFormAsync(client, create, "Save", "settings.json");

            Assert.Equal("settings.json", Assert.Single(DB.ConfigurationFiles_GetConfigurationFiles(app).ConfigurationFiles_Extended).FilePath_Text);
        }

        /// <summary>
        /// The preview page must start its client script with the instance name and the diff flag
        /// as JSON. The script it links to must define that start function and getNewConfigText.
        /// </summary>
        [Fact]
        public async Task TheDeploymentPreviewNamesTheScriptThatFillsItFromTheDeployPage()
        {
            var app = await CreateApplicationAsync("Preview App");
            var fileId = (await DB.ConfigurationFiles_CreateConfigurationFileAsync(app, "preview.config")).Value;
            await DB.ConfigurationFiles_CreateConfigurationFileInstanceAsync(fileId, "Prod", null, fileContents: "<preview/>");
            using var client = host.CreateBehindLicenceCheckClient();

            // Asks for the "Prod" instance's preview, passing 1 and true as the remaining
            // arguments. The true reappears as "showDiff":true in the start call.
            var page = await client.GetStringAsync(DeployDiffsPage.BuildUrl(fileId, "Prod", 1, true));
            // The script URL is read from the page's src attribute, so the test requests whatever
            // path the page emits.
            var script = await client.GetStringAsync(Regex.Match(page, "src=\"([^\"]*deploydiffspage.cs.js)\"").Groups[1].Value);

            Assert.Contains("BmDeployDiffsPage_Init({\"instanceName\":\"Prod\",\"showDiff\":true})", page);
            Assert.Contains("function BmDeployDiffsPage_Init", script);
            Assert.Contains("getNewConfigText", script);
        }

        /// <summary>
        /// Saves a change script for release 1.0.0 through the page. The change script must then be
        /// the only one stored for that release and keep its name.
        /// </summary>
        [Fact]
        public async Task AChangeScriptIsSavedForARelease()
        {
            var app = await CreateApplicationAsync("Change App");
            // The release created next names the pipeline "Main", so an empty pipeline with that
            // name is written first.
            RaftItems.WriteItem(RaftItemType.Pipeline, app, "Main", "{\"Stages\":[]}");
            DB.Releases_CreateOrUpdateRelease(app, "1.0.0", "Main", null);
            using var client = host.CreateBehindLicenceCheckClient();

            // Posts the release number, an empty field, the script's name and its SQL, in that
            // order.
            await ApplicationPagesTests.PostFormAsync(client, CreateOrUpdateChangeScriptPage.BuildUrl(app), "Save Change Script", "1.0.0", "", "01 create table", "CREATE TABLE t (id INT);");

            var script = Assert.Single(DB.DatabaseChangeScripts_GetChangeScripts(app, "1.0.0", true));
            Assert.Equal("01 create table", script.Script_Name);
        }

        /// <summary>
        /// The stored issue source type names a type and assembly that cannot be loaded. The
        /// listing page must still render and name the source, but must offer no edit link for it.
        /// </summary>
        [Fact]
        public async Task AnIssueSourceWhoseTypeCannotBeLoadedIsListedWithItsError()
        {
            DB.IssueSources_CreateOrUpdateIssueSource("Lost Tracker", null, null, "<Missing.IssueSourceType, Missing.Assembly />", null);
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync("/administration/issue-sources");

            Assert.Contains("Lost Tracker", page);
            Assert.DoesNotContain("/administration/issue-sources/edit?IssueSourceId", page);
        }

        /// <summary>
        /// Builds a local git repository holding a library project and a test project with the test
        /// SDK package. The repository is synced through a git secure resource, and the template
        /// editor's form is posted. The written script must build Calc.csproj and run DotNet::Test
        /// on the test project.
        /// </summary>
        [Fact]
        public async Task TheDotNetBuildTemplateOffersTheRepositorysProjectsAndWritesTheScriptThatTestsOne()
        {
            var app = await CreateApplicationAsync("Scripts DotNet Template");
            var work = Directory.CreateDirectory(Path.Combine(host.Database.DataDirectory, "dotnet-template-repo")).FullName;
            Directory.CreateDirectory(Path.Combine(work, "Calc.Tests"));
            File.WriteAllText(Path.Combine(work, "Calc.csproj"), "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>");
            File.WriteAllText(Path.Combine(work, "Calc.Tests", "Calc.Tests.csproj"), "<Project Sdk=\"Microsoft.NET.Sdk\"><ItemGroup><PackageReference Include=\"Microsoft.NET.Test.Sdk\" Version=\"18.0.1\" /></ItemGroup></Project>");
            // BuildPagesTests.Git runs git in the work folder; the commit gives the repository
            // content to sync.
            BuildPagesTests.Git(work, "init -q -b main");
            BuildPagesTests.Git(work, "add -A");
            BuildPagesTests.Git(work, "commit -q -m projects");
            // ??= sets the web temp path only if it is still unset, so a value set earlier in the
            // collection is kept.
            BuildMasterConfig.System.WebTempPath ??= Path.Combine(host.Database.DataDirectory, "web");
            // RepositoryUrl is the local folder itself, with SyncLocal set.
            var repository = new Privobex.Extensions.Git.GenericGitRepository { RepositoryUrl = work, SyncLocal = true };
            // Stores the repository as a secure resource of this application with type "R". It
            // then syncs and waits for the sync to finish, so the project files are present before
            // the editor is posted.
            await GitConnection.FromSecureResourceId(DB.SecureResources_CreateOrUpdateSecureResource("dotnet-template-repo", null, app, "R", repository.SerializeToPersistedObjectXml()).Value).BeginSyncAsync(waitForCompletion: true);
            using var client = host.CreateBehindLicenceCheckClient();

            // Form values are given in field order. The second is the project to build, and the
            // last names the test project by its path within the repository.
            await ApplicationPagesTests.PostFormAsync(client, EditScriptTemplatePage.BuildUrl(app, "CreateDotNetBuildEditor"), "Save", "Build", "Calc.csproj", "__ahnull", "", "", "Release", "Calc.Tests/Calc.Tests.csproj");

            var script = RaftItems.GetItem(RaftItemType.OtterScript, app, "Build").Item.ReadAllText();
            Assert.Contains("Project: Calc.csproj", script);
            // Line endings are normalized to "\n", so the multi-line match holds whatever endings
            // the script was written with.
            Assert.Contains("DotNet::Test\n(\n    Project: Calc.Tests/Calc.Tests.csproj", script.ReplaceLineEndings("\n"));
        }

        /// <summary>
        /// The editor's HTML is decoded and checked for how option conditions are written. No
        /// HideableDirective may remain. Both the "Use Temporary Source" option and the "Include
        /// files:" option must carry two conditions each, one of them with an explicit show flag,
        /// and the empty value must appear as text.
        /// </summary>
        [Fact]
        public async Task TheDotNetBuildTemplatesOptionsCarryBothTheirConditionsAndShowNoneAsText()
        {
            // ApplicationPagesTests.GitApplicationAsync sets up an application with a git
            // repository holding Calc.csproj; only the first tuple item is used.
            var (app, _) = await new ApplicationPagesTests(host).GitApplicationAsync("Scripts DotNet Conditions", new(), ("Calc.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\"></Project>"));
            using var client = host.CreateBehindLicenceCheckClient();

            var page = WebUtility.HtmlDecode(await client.GetStringAsync(EditScriptTemplatePage.BuildUrl(app.Id, "CreateDotNetBuildEditor")));

            Assert.DoesNotContain("HideableDirective", page);
            // The first condition's values hold "__ahnull". The second holds "show":false with an
            // empty string value. The condition list closes just before the div of the "Use
            // Temporary Source" checkbox.
            Assert.Matches(@"""values"":\[""__ahnull""\]},{[^}]*""show"":false,""values"":\[""""\]}]""><div><input[^>]*><label[^>]*>Use Temporary Source", page);
            // Here the first condition's value is "include" and the second has "show":true with
            // the value "incluse", right before the "Include files:" label.
            Assert.Matches(@"""values"":\[""include""\]},{[^}]*""show"":true,""values"":\[""incluse""\]}]""><div[^>]*><label[^>]*>Include files:", page);
        }

        /// <summary>
        /// Writes scripts from the .NET and Maven build templates and creates a pipeline from the
        /// ProGetPackage template, then adds the script the new Docker application page writes.
        /// Each must compile without errors and pass GlobalBuildMasterPlanValidator, which checks
        /// that only loaded operations are used.
        /// </summary>
        [Fact]
        public async Task TheScriptsThatTheBuildTemplatesThePackagePipelineAndTheNewDockerApplicationWriteUseOnlyLoadedOperations()
        {
            var app = await CreateApplicationAsync("Scripts Template Operations");
            var work = Directory.CreateDirectory(Path.Combine(host.Database.DataDirectory, "operations-template-repo")).FullName;
            File.WriteAllText(Path.Combine(work, "Calc.csproj"), "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>");
            // A pom.xml gives the Maven template a project to build.
            File.WriteAllText(Path.Combine(work, "pom.xml"), "<project />");
            BuildPagesTests.Git(work, "init -q -b main");
            BuildPagesTests.Git(work, "add -A");
            BuildPagesTests.Git(work, "commit -q -m projects");
            BuildMasterConfig.System.WebTempPath ??= Path.Combine(host.Database.DataDirectory, "web");
            var repository = new Privobex.Extensions.Git.GenericGitRepository { RepositoryUrl = work, SyncLocal = true };
            await GitConnection.FromSecureResourceId(DB.SecureResources_CreateOrUpdateSecureResource("operations-template-repo", null, app, "R", repository.SerializeToPersistedObjectXml()).Value).BeginSyncAsync(waitForCompletion: true);
            using var client = host.CreateBehindLicenceCheckClient();

            // each with "Build npm project: Yes" (and the version set from the project's)
            await ApplicationPagesTests.PostFormAsync(client, EditScriptTemplatePage.BuildUrl(app, "CreateDotNetBuildEditor"), "Save", "DotNetBuild", "Calc.csproj", "__ahnull", "", "", "Release", "", "", "checked", "", "DotNet::Build", "", "", "", "", "", "", "", bool.TrueString, "__ahnull", "", "", "web", "", "A");
            await ApplicationPagesTests.PostFormAsync(client, EditScriptTemplatePage.BuildUrl(app, "CreateMavenBuildEditor"), "Save", "MavenBuild", "", "", "", "", "checked", "", "__ahnull", "__ahnull", "__ahnull", "", "", bool.TrueString, "__ahnull", "", "web", "", "A");
            // The "Deploy" and "Deploy-RC" scripts read below are not written anywhere else in
            // this test, so they come from this pipeline template.
            await ApplicationPagesTests.PostFormAsync(client, CreatePipelinePage.BuildUrl(app, false) + "&TemplateName=ProGetPackage", "Create Pipeline", "Package", "", "checked", "feed", "Calc");

            // Reading each script through Item means a script that was not written fails the test
            // at this read.
            var scripts = new[] { "DotNetBuild", "MavenBuild", "Deploy", "Deploy-RC" }.Select(n => RaftItems.GetItem(RaftItemType.OtterScript, app, n).Item.ReadAllText())
                .Append(NameNewApplicationPage.CreateDockerRepositoryPage.GetCreateScript()).ToList();
            // Each template must have taken the options posted above: npm with the .NET build, npm
            // with Maven, and ProGet repackaging from the pipeline.
            Assert.Contains(scripts, s => s.Contains("npm::Build") && s.Contains("DotNet::Build"));
            Assert.Contains(scripts, s => s.Contains("npm::Install") && s.Contains("Java::Maven"));
            Assert.Contains(scripts, s => s.Contains("ProGet::Repackage"));
            foreach (var script in scripts)
            {
                var compiled = Compiler.CompileText(script);
                // Passing the script as the assertion message shows the failing script's text when
                // a check fails.
                Assert.True(compiled.Errors.IsEmpty && !GlobalBuildMasterPlanValidator.Validate(compiled.Script).Any(), script);
            }
        }

        /// <summary>
        /// Saves a Maven build script with a version of "2.0.0" and a settings template
        /// "maven-settings". Reopening it by its item id must bind the template editor again, with
        /// both values filled back into its inputs.
        /// </summary>
        [Fact]
        public async Task AMavenBuildScriptWithASettingsTemplateAndTheProjectVersionReopensInItsTemplateEditor()
        {
            var (app, _) = await new ApplicationPagesTests(host).GitApplicationAsync("Scripts Maven Reopen", new(), ("pom.xml", "<project />"));
            using var client = host.CreateBehindLicenceCheckClient();

            await ApplicationPagesTests.PostFormAsync(client, EditScriptTemplatePage.BuildUrl(app, "CreateMavenBuildEditor"), "Save", "MavenBuild", "", "", "", "", "checked", "2.0.0", "template", "__ahnull", "__ahnull", "maven-settings", "");
            var page = WebUtility.HtmlDecode(await client.GetStringAsync(EditScriptTemplatePage.BuildUrl(app, new RaftItemId(RaftId.DefaultRaftId, app, RaftItemType.OtterScript, "MavenBuild"))));

            Assert.DoesNotContain("Script cannot be edited with template editor", page);
            Assert.Contains("value=\"maven-settings\"", page);
            Assert.Contains("value=\"2.0.0\"", page);
        }

        /// <summary>
        /// Runs without HTTP. A .NET build editor is bound to a checkout, a DotNet::Build with a
        /// package source, and Create-Artifact. Writing it back must keep the package source and
        /// must not add the scan or project-version steps the statements lacked.
        /// </summary>
        [Fact]
        public void ADotNetBuildScriptWithoutVersionAndScanStepsIsWrittenBackWithoutThemByItsTemplate()
        {
            var editor = new Privobex.BuildMaster.Web.WebApplication.Pages.Scripts.ScriptTemplates.CreateDotNetBuildEditor();
            var statements = new[]
            {
                new Privobex.ExecutionEngine.ActionStatement("Git::Checkout-Code"),
                new Privobex.ExecutionEngine.ActionStatement("DotNet::Build", new System.Collections.Generic.Dictionary<string, string> { ["Project"] = "Calc.csproj", ["PackageSource"] = "internal-nuget" }),
                new Privobex.ExecutionEngine.ActionStatement("Create-Artifact")
            };

            // BindToStatements must return true, meaning the editor accepted these statements as
            // its own.
            Assert.True(editor.BindToStatements(statements));
            var script = editor.CreateScript();

            Assert.Contains("PackageSource: internal-nuget", script);
            Assert.DoesNotContain("ProGet::Scan", script);
            Assert.DoesNotContain("DotNet::Set-ProjectVersion", script);
        }

        /// <summary>
        /// Posts the .NET template with named NuGet and npm feeds and both scan boxes checked. The
        /// script must hold one ProGet::Scan for Calc.csproj as DotNet and one for the npm folder
        /// "web" as Npm. The page must reopen the script in the template editor.
        /// </summary>
        [Fact]
        public async Task TheDotNetBuildTemplateScansTheDotNetProjectAndTheNpmProjectEachAsItsOwnTypeAndReopensTheScript()
        {
            var (app, _) = await new ApplicationPagesTests(host).GitApplicationAsync("Scripts DotNet Npm Scan", new(), ("Calc.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\"></Project>"));
            using var client = host.CreateBehindLicenceCheckClient();

            // named NuGet and npm feeds, both scan boxes checked
            await ApplicationPagesTests.PostFormAsync(client, EditScriptTemplatePage.BuildUrl(app.Id, "CreateDotNetBuildEditor"), "Save", "Build", "Calc.csproj", "nuget-feed", "", "checked", "Release", "", "", "", "", "DotNet::Build", "", "", "", "", "", "", "", bool.TrueString, "npm-feed", "checked", "", "web", "", "__ahnull");
            // Line endings are normalized so that the exact multi-line scan blocks can be matched.
            var script = RaftItems.GetItem(RaftItemType.OtterScript, app.Id, "Build").Item.ReadAllText().ReplaceLineEndings("\n");
            var page = WebUtility.HtmlDecode(await client.GetStringAsync(EditScriptTemplatePage.BuildUrl(app.Id, new RaftItemId(RaftId.DefaultRaftId, app.Id, RaftItemType.OtterScript, "Build"))));

            Assert.Contains("ProGet::Scan\n(\n    Project: Calc.csproj,\n    ProjectType: DotNet\n)", script);
            Assert.Contains("ProGet::Scan\n(\n    Project: web,\n    ProjectType: Npm\n)", script);
            Assert.DoesNotContain("Script cannot be edited with template editor", page);
        }

        /// <summary>
        /// Binds the Azure web app editor to statements with a config transform after the deploy.
        /// The recreated script, once compiled, must deploy again after the transform, with the
        /// base config as Source. A fresh editor must then accept the recreated statements.
        /// </summary>
        [Fact]
        public void AnAzureWebAppScriptThatTransformsItsConfigUploadsTheTransformedFileAndReopensInItsTemplate()
        {
            var statements = new[]
            {
                new Privobex.ExecutionEngine.ActionStatement("Azure::Stop-AzureWebApp", new System.Collections.Generic.Dictionary<string, string> { ["From"] = "azure", ["ResourceGroupName"] = "group", ["Name"] = "site" }),
                new Privobex.ExecutionEngine.ActionStatement("Deploy-Artifact"),
                new Privobex.ExecutionEngine.ActionStatement("Azure::Deploy-AzureWebApp"),
                new Privobex.ExecutionEngine.ActionStatement("DotNet::Transform-Config", new System.Collections.Generic.Dictionary<string, string> { ["BaseConfig"] = "web.config", ["TransformConfig"] = "web.Release.config" }),
                new Privobex.ExecutionEngine.ActionStatement("Azure::Start-AzureWebApp")
            };
            var editor = new Privobex.BuildMaster.Web.WebApplication.Pages.Scripts.ScriptTemplates.DeployToAzureWebAppEditor();

            Assert.True(editor.BindToStatements(statements));
            // Casting every top-level statement to ActionStatement throws if the written script
            // holds any other kind of statement.
            var written = Compiler.CompileText(editor.CreateScript()).Script.Statements.Cast<Privobex.ExecutionEngine.ActionStatement>().ToArray();

            // Six names are expected. The second Azure::Deploy-AzureWebApp, at index 4, is the one
            // added after DotNet::Transform-Config.
            Assert.Equal(["Azure::Stop-AzureWebApp", "Deploy-Artifact", "Azure::Deploy-AzureWebApp", "DotNet::Transform-Config", "Azure::Deploy-AzureWebApp", "Azure::Start-AzureWebApp"], written.Select(s => s.ActionName.FullName));
            // The added deploy's Source is the transform's BaseConfig value, "web.config".
            Assert.Equal("web.config", written[4].Arguments["Source"]);
            Assert.True(new Privobex.BuildMaster.Web.WebApplication.Pages.Scripts.ScriptTemplates.DeployToAzureWebAppEditor().BindToStatements(written));
        }

        /// <summary>
        /// The picker must answer with OK for an application that has no git connection, and must
        /// list DeployServiceEditor.
        /// </summary>
        [Fact]
        public async Task TheTemplatePickerOpensForAnApplicationWithoutAGitConnection()
        {
            var app = await CreateApplicationAsync("Scripts Picker Without Git");
            using var client = host.CreateBehindLicenceCheckClient();

            var response = await client.GetAsync(SelectScriptTemplatePage.BuildUrl(app));

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("DeployServiceEditor", await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// A script written by DeployServiceEditor under one application opens in the template
        /// editor with that application's id. Pairing the same item id with another application's
        /// id must give NotFound.
        /// </summary>
        [Fact]
        public async Task AScriptTemplateOfOneApplicationIsNotOpenedUnderAnotherApplicationsId()
        {
            var app = await CreateApplicationAsync("Scripts Template Owner");
            var other = await CreateApplicationAsync("Scripts Template Other");
            var deploy = new RaftItemId(RaftId.DefaultRaftId, app, RaftItemType.OtterScript, "Deploy");
            RaftItems.WriteItem(deploy, new Privobex.BuildMaster.Web.WebApplication.Pages.Scripts.ScriptTemplates.DeployServiceEditor().CreateScript());
            using var client = host.CreateBehindLicenceCheckClient();

            var own = await client.GetAsync(EditScriptTemplatePage.BuildUrl(app, deploy));
            var crossed = await client.GetAsync(EditScriptTemplatePage.BuildUrl(other, deploy));

            Assert.Equal(HttpStatusCode.OK, own.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, crossed.StatusCode);
        }

        /// <summary>
        /// The script is the template followed by a second copy of it, so the template editor must
        /// refuse the statements that come after its last step.
        /// </summary>
        [Fact]
        public async Task AScriptWithStatementsAfterItsTemplatesLastStepIsNotOpenedInTheTemplateEditor()
        {
            var app = await CreateApplicationAsync("Scripts Template Longer");
            var template = new Privobex.BuildMaster.Web.WebApplication.Pages.Scripts.ScriptTemplates.DeployServiceEditor().CreateScript();
            var deploy = new RaftItemId(RaftId.DefaultRaftId, app, RaftItemType.OtterScript, "Deploy");
            // Slices from just past the first '\n', so the appended copy drops everything up to
            // and including the template's first line break.
            RaftItems.WriteItem(deploy, template + template[(template.IndexOf('\n') + 1)..]);
            using var client = host.CreateBehindLicenceCheckClient();

            var page = WebUtility.HtmlDecode(await client.GetStringAsync(EditScriptTemplatePage.BuildUrl(app, deploy)));

            Assert.Contains("Script cannot be edited with template editor DeployServiceEditor.", page);
        }

        /// <summary>
        /// A handler for a binary item in this application. No item is written. ValidatePrivileges
        /// must throw while no user is set, and must pass once the "Admin" user is set.
        /// </summary>
        [Fact]
        public async Task AnUploadedAssetIsDownloadedOnlyByAUserWhoMayViewTheApplicationsScripts()
        {
            var app = await CreateApplicationAsync("Scripts Asset Privilege");
            var handler = new ScriptEditorHandler { ScriptId = new RaftItemId(RaftId.DefaultRaftId, app, RaftItemType.BinaryFile, "tools.zip") };

            Assert.Throws<Privobex.Security.SecuredTaskDeniedException>(() => handler.ValidatePrivileges());
            // Sets the web user to the one returned for "Admin"; the same handler is then checked
            // again.
            Privobex.BuildMaster.Web.Security.WebUserContext.SetUser(Privobex.BuildMaster.Web.Security.WebSecurity.GetUser("Admin", "Admin"));
            handler.ValidatePrivileges();
        }

        /// <summary>
        /// Creates an application through the data layer and returns its id. ApplicationCache is
        /// invalidated so the pages see the new application on the next request.
        /// </summary>
        private static async Task<int> CreateApplicationAsync(string name)
        {
            var id = (await DB.Applications_CreateApplicationAsync(name, null, null)).Value;
            ApplicationCache.Invalidate();
            return id;
        }
    }
}
