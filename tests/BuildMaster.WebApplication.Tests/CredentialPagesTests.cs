/*
 * Drives the web application's credential and connection pages through an HTTP client and then
 * checks the stored data or what the pages show. Each test first starts the servers it needs with
 * StandIn.StartAsync, creates an application with CreateApplicationAsync, and stores a credential
 * whose type comes from the single Git, CI or issue tracker service that ExtensionsManager
 * reports. EditCredentialsAsync follows the "Edit Credentials" link of a connection page and posts
 * the edit form. The tests then post the connection's own form, or read the edit page back, and
 * assert on the results. The Git and CI servers accept user "dev" with password "pw", and the
 * tracker accepts "ann" with "pw", so a post with an empty password box only succeeds if the
 * stored password is kept.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.CI;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.CI;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.IssueTracker;
using Privobex.Extensibility.CIServers;
using Privobex.Extensibility.Git;
using Privobex.Extensibility.IssueTrackers;
using Privobex.Serialization;
using Xunit;
using ApplicationId = Privobex.BuildMaster.ApplicationId;

namespace BuildMaster.WebApplication.Tests
{
    /// <summary>
    /// The credential pages of the Git, CI and issue tracker connections (the stand-in extension's, with the stand-in servers of
    /// stubs/): opened from the pages that link them, saved with the password box left empty.
    /// </summary>
    [Collection("WebApplication")]
    public sealed class CredentialPagesTests(TestHost host)
    {
        [Fact]
        public async Task GitAndCICredentialsOpenFromTheirConnectionPagesAndKeepTheStoredPasswordWhenLeftEmpty()
        {
            // A folder with a fresh GUID name keeps the repositories and builds of this run apart
            // from others in the shared data directory.
            var folder = Path.Combine(host.Database.DataDirectory, "kept-" + Guid.NewGuid().ToString("N"));
            var work = Path.Combine(folder, "work");
            Directory.CreateDirectory(work);
            // The CI server is pointed at the "ci" folder, so the path ci/Shop/41 becomes project
            // "Shop" with build 41, which is the "#41" asserted at the end.
            Directory.CreateDirectory(Path.Combine(folder, "ci", "Shop", "41"));
            File.WriteAllText(Path.Combine(work, "a.txt"), "one\n");
            // The repository is initialised on branch "main", gets one commit with an identity
            // passed by -c so no git configuration is needed, and is cloned bare to
            // repos/team/shop.git, the path the Git host serves as "team/shop".
            foreach (var args in new[] { "init -q -b main", "add .", "-c user.name=t -c user.email=t@t commit -q -m first", $"clone -q --bare . {Path.Combine(folder, "repos", "team", "shop.git")}" })
                Process.Start(new ProcessStartInfo("git", args) { WorkingDirectory = work }).WaitForExit();
            using var gitHost = await StandIn.StartAsync("GitHostingStandIn", "--folder", Path.Combine(folder, "repos"), "--user", "dev", "--password", "pw");
            using var ciServer = await StandIn.StartAsync("CIServerStandIn", "--folder", Path.Combine(folder, "ci"), "--user", "dev", "--password", "pw");
            // ??= sets the temporary web path only when nothing has set it yet, so a value already
            // in the shared configuration stays.
            BuildMasterConfig.System.WebTempPath ??= Path.Combine(host.Database.DataDirectory, "web");
            var app = await CreateApplicationAsync("Kept Password");
            // stored with a user the servers refuse, so that their connection pages offer "Edit Credentials"
            var git = (GitServiceCredentials)Activator.CreateInstance(ExtensionsManager.GetGitServices().Single().CredentialType);
            (git.ServiceUrl, git.UserName, git.Password) = (gitHost.Url, "old", AH.CreateSecureString("pw"));
            var ci = (CIServiceCredentials)Activator.CreateInstance(ExtensionsManager.GetCIServerServices().Single().CredentialType);
            (ci.ServiceUrl, ci.UserName, ci.Password) = (ciServer.Url, "old", AH.CreateSecureString("pw"));
            // The credentials are stored with the user "old" but the correct password "pw", so the
            // later edits only need to change the user and can leave the password empty.
            int gitId = DB.Credentials_CreateOrUpdateCredential("Kept Git", null, app, null, git.SerializeToPersistedObjectXml(), false, null).Value;
            int ciId = DB.Credentials_CreateOrUpdateCredential("Kept CI", null, app, null, ci.SerializeToPersistedObjectXml(), false, null).Value;
            using var client = host.CreateBehindLicenceCheckClient();

            // The wrong password "nope" must be refused. Only the returned page is kept, for the
            // "Invalid value." check at the end.
            var wrong = await EditCredentialsAsync(client, CreateGitRepositoryPage.BuildUrl(gitId, app), gitHost.Url, "dev", "nope");
            // The second edit opens the edit page again from the same connection page. It posts
            // user "dev" with an empty password, so the stored "pw" must survive for the host to
            // accept dev/pw.
            await EditCredentialsAsync(client, CreateGitRepositoryPage.BuildUrl(gitId, app), gitHost.Url, "dev", "");
            await EditCredentialsAsync(client, CreateCIProjectPage.BuildUrl(ciId, app), ciServer.Url, "dev", "");
            // "team" and "shop" match the bare clone's path. "checked" fills the form's checkbox.
            await ApplicationPagesTests.PostFormAsync(client, CreateGitRepositoryPage.BuildUrl(gitId, app), "Save Repository", "team", "shop", "checked");
            await ApplicationPagesTests.PostFormAsync(client, CreateCIProjectPage.BuildUrl(ciId, app), "Save Project", "Shop");
            var connection = GitConnection.FromSecureResourceName(app, "team/shop");
            // waitForCompletion makes the sync finish before the branch list is read.
            await connection.BeginSyncAsync(waitForCompletion: true);

            Assert.Contains("Invalid value.", wrong);
            // The repository has a single commit on the branch created by "init -b main", so
            // "main" is expected to be the only branch.
            Assert.Equal(["main"], (await connection.GetBranchesAsync().ToListAsync()).Select(b => b.Name));
            Assert.Contains("#41", await client.GetStringAsync(ListCIServerBuildsPage.BuildUrl(app)));
        }

        [Fact]
        public async Task TheSelectConnectionPageOfARepositoryOffersTheGitConnectionTheApplicationHas()
        {
            var app = await CreateApplicationAsync("Second Repository");
            var git = (GitServiceCredentials)Activator.CreateInstance(ExtensionsManager.GetGitServices().Single().CredentialType);
            (git.ServiceUrl, git.UserName) = ("http://127.0.0.1:9", "dev");
            int credential = DB.Credentials_CreateOrUpdateCredential("Second Git", null, app, null, git.SerializeToPersistedObjectXml(), false, null).Value;
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync(SelectGitConnectionPage.BuildUrl(app));

            // The link is HTML-encoded before the search because the page writes hrefs encoded,
            // for example an & in the URL appears as &amp;.
            Assert.Contains(WebUtility.HtmlEncode(CreateGitRepositoryPage.BuildUrl(credential, app)), page);
        }

        [Fact]
        public async Task TheTrackersCredentialIsSavedWithANewUrlAndThePasswordLeftEmptyAndItsIssuesStillPull()
        {
            var data = Path.Combine(host.Database.DataDirectory, "moved-tracker.json");
            // The tracker data has one project, Team/Web, with an open version 1.0 and the issue
            // WEB-1 assigned to that version.
            File.WriteAllText(data, """{"projects":[{"namespace":"Team","name":"Web","versions":[{"name":"1.0","closed":false}],"issues":[{"id":"WEB-1","title":"Fix the login","status":"Open","version":"1.0"}]}]}""");
            using var tracker = await StandIn.StartAsync("IssueTrackerStandIn", "--data", data, "--user", "ann", "--password", "pw");
            var app = await CreateApplicationAsync("Moved Tracker");
            // Release 1.0 matches the tracker version "1.0", which gives the pulled issue a
            // release to map to.
            DB.Releases_CreateOrUpdateRelease(app, "1.0", "Main", null);
            var credentials = (IIssueTrackerServiceCredentials)Activator.CreateInstance(ExtensionsManager.GetIssueTrackerServices().Single().CredentialType);
            (credentials.ServiceUrl, credentials.UserName, credentials.Password) = ("http://127.0.0.1:9/", "ann", AH.CreateSecureString("pw"));
            int credential = DB.Credentials_CreateOrUpdateCredential("Moved Tracker", null, app, null, credentials.SerializeToPersistedObjectXml(), false, null).Value;
            using var client = host.CreateBehindLicenceCheckClient();

            await EditCredentialsAsync(client, NewIssueTrackerConnectionPage.CreateIssueTrackerProjectPage.BuildUrl(credential, app), tracker.Url, "ann", "");
            // The button text is matched in its HTML-encoded form, with &#187; as it appears in
            // the page.
            await ApplicationPagesTests.PostFormAsync(client, NewIssueTrackerConnectionPage.CreateIssueTrackerProjectPage.BuildUrl(credential, app), "Configure Release Mapping &#187;", "Team", "Web");
            // The application's single secure resource is the tracker project created by the
            // previous post, and its id picks it on the pull page.
            await ApplicationPagesTests.PostFormAsync(client, PullIssuesPage.BuildUrl(app), "Sync Issues", DB.SecureResources_GetSecureResources(app).Single().SecureResource_Id.ToString(), "checked");

            Assert.Equal(["Fix the login"], DB.Issues_GetIssues(app, null).Select(i => i.Title_Text));
        }

        /// <summary>A CI credential restricted to an environment and allowed in OtterScript keeps both when its edit page is saved as shown, with the box checked.</summary>
        [Fact]
        public async Task ACICredentialSavedAsShownKeepsItsEnvironmentAndItsOtterScriptAccess()
        {
            var folder = Path.Combine(host.Database.DataDirectory, "scoped-ci-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "Shop", "7"));
            using var ciServer = await StandIn.StartAsync("CIServerStandIn", "--folder", folder, "--user", "dev", "--password", "pw");
            var app = await CreateApplicationAsync("Scoped CI");
            int environment = DB.Environments_CreateOrUpdateEnvironment("Scoped CI Stage", null, null, null, null).Value;
            var ci = (CIServiceCredentials)Activator.CreateInstance(ExtensionsManager.GetCIServerServices().Single().CredentialType);
            (ci.ServiceUrl, ci.UserName, ci.Password) = (ciServer.Url, "dev", AH.CreateSecureString("pw"));
            // The environment id and the flag true are the two stored values that the assertions
            // at the end expect to survive the save.
            int ciId = DB.Credentials_CreateOrUpdateCredential("Scoped CI", environment, app, null, ci.SerializeToPersistedObjectXml(), true, null).Value;
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync(EditCICredentialsPage.BuildUrl(ciId));
            // The two alternatives cover the selected attribute placed after or before value. For
            // <option value="5" selected>, group 1 is "5" and group 2 is empty, so joining the
            // groups at the post gives "5" either way.
            var shownEnvironment = Regex.Match(page, "<option [^>]*value=\"(\\d+)\"[^>]*selected|<option [^>]*selected[^>]*value=\"(\\d+)\"");
            // The form is posted as the page showed it, except that the password box is left
            // empty.
            await ApplicationPagesTests.PostFormAsync(client, EditCICredentialsPage.BuildUrl(ciId), "Save Changes", ciServer.Url, "dev", "", "Scoped CI",
                shownEnvironment.Groups[1].Value + shownEnvironment.Groups[2].Value, "", "checked");

            var saved = DB.Credentials_GetCredential(ciId);
            Assert.Equal(environment, saved.Environment_Id);
            Assert.True(saved.AllowFunctionAccess_Indicator);
        }

        /// <summary>Testing a service credential that the service refuses, though nothing it logged was an error, shows the failure.</summary>
        [Fact]
        public async Task TestingACredentialThatTheServiceRefusesShowsAnError()
        {
            // The credential belongs to no application. Its URL is never contacted, because
            // RefusedCredentials answers validation itself.
            int id = DB.Credentials_CreateOrUpdateCredential("Refused Service", null, null, null, new RefusedCredentials { ServiceUrl = "http://127.0.0.1/" }.SerializeToPersistedObjectXml(), false, null).Value;
            using var client = host.CreateBehindLicenceCheckClient();
            using var request = new HttpRequestMessage(HttpMethod.Get, Privobex.BuildMaster.Web.WebApplication.Pages.Credentials.VerifySecureCredentialsPage.BuildUrl(id, "/"));
            request.Headers.Add("X-Ah-Partial-Render", "ahc1");

            var page = await (await client.SendAsync(request)).Content.ReadAsStringAsync();

            // The information-level message reaches the page, and the error box must still appear,
            // so the failure display depends on the false result and not on the log level.
            Assert.Contains("[Information] not accepted", page);
            Assert.Contains("info-box error", page);
        }

        internal static async Task<ApplicationId> CreateApplicationAsync(string name)
        {
            // Waiting for extension initialisation comes first because callers go on to ask
            // ExtensionsManager for the Git, CI and tracker services.
            await ExtensionsManager.WaitForInitializationAsync();
            var app = new ApplicationId((await DB.Applications_CreateApplicationAsync(name, null, null)).Value);
            // The cache is invalidated right after the insert so that later lookups see the new
            // application.
            ApplicationCache.Invalidate();
            return app;
        }

        /// <summary>Credentials that the service refuses, with no warning or error logged.</summary>
        private sealed class RefusedCredentials : Privobex.Extensibility.Credentials.ServiceCredentials
        {
            /// <summary>
            /// Validation logs only an information message and then returns false, so the refusal
            /// is the only sign of failure.
            /// </summary>
            public override System.Threading.Tasks.ValueTask<bool> ValidateAsync(System.Threading.CancellationToken cancellationToken = default)
            {
                this.Log(Privobex.Diagnostics.MessageLevel.Information, "not accepted");
                return System.Threading.Tasks.ValueTask.FromResult(false);
            }
        }

        /// <summary>Opens the credential from the "Edit Credentials" button of a connection page that its server refused, and saves the fields given.</summary>
        private static async Task<string> EditCredentialsAsync(HttpClient client, string connectionPage, params string[] values)
        {
            // The first href that contains "edit-credentials" is taken from the connection page.
            // The page only offers it after its server refused the stored credentials.
            var edit = Regex.Match(await client.GetStringAsync(connectionPage), "href=\"([^\"]*edit-credentials[^\"]*)\"").Groups[1].Value;
            // The href is HTML-decoded because the page writes it encoded and the client needs the
            // plain URL.
            return await (await ApplicationPagesTests.PostFormAsync(client, WebUtility.HtmlDecode(edit), "Save Changes", values)).Content.ReadAsStringAsync();
        }
    }
}
