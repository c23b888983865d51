/*
 * Drives connection types supplied by extensions (Git service credentials, a CI server, a Git push
 * webhook, Azure service principals and a Git hosting service) end to end through the web pages,
 * then checks the results directly in the database. The tests share one TestHost through the
 * "WebApplication" collection. Each test makes its own application, credential names and data
 * folder, so the tests do not collide. Pages are driven by reading a selection page and taking the
 * create link whose href contains a type name. Forms are then posted with
 * ApplicationPagesTests.PostFormAsync, which takes a button caption and field values.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.AutomaticBuildTriggers;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.CI;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.CI;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.CI;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.Azure;
using Privobex.BuildMaster.Extensibility;
using Privobex.Extensibility.Azure;
using Privobex.Extensibility.Git;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Serialization;
using Xunit;

namespace BuildMaster.WebApplication.Tests
{
    /// <summary>The CI server, Git service, webhook and Azure credentials types of the stand-in extension, through the connection pages.</summary>
    [Collection("WebApplication")]
    public sealed class ExtensionConnectionsTests(TestHost host)
    {
        [Fact]
        public async Task AStoredCredentialOfAnExtensionIsReadAsTheTypeOfTheExtensionsLoadedNow()
        {
            // Extensions load asynchronously, so GetGitServices is read only after initialization
            // completes.
            await ExtensionsManager.WaitForInitializationAsync();
            // Single throws unless exactly one Git service is loaded; a freshly constructed
            // credential of its type is enough to produce persisted XML.
            var xml = Persistence.SerializeToPersistedObjectXml(System.Activator.CreateInstance(ExtensionsManager.GetGitServices().Single().CredentialType));
            // Reload replaces the loaded extensions, so the CredentialType read after this point
            // can be a different Type object from the one serialized above.
            ExtensionsManager.Reload();
            await ExtensionsManager.WaitForInitializationAsync();

            var credentials = Persistence.DeserializeFromPersistedObjectXml<GitServiceCredentials>(xml, true);

            // Assert.Same compares Type identity, so this passes only if deserialization resolved
            // to the type from the reloaded extensions rather than the earlier one.
            Assert.Same(ExtensionsManager.GetGitServices().Single().CredentialType, credentials.GetType());
        }

        [Fact]
        public async Task TheBuildsOfACIStandInProjectAreListedAndOneIsImported()
        {
            // A GUID-named folder keeps each run's CI data apart under the host's data directory.
            var folder = Path.Combine(host.Database.DataDirectory, "ci-" + System.Guid.NewGuid().ToString("N"));
            foreach (var build in new[] { "41", "42" })
            {
                Directory.CreateDirectory(Path.Combine(folder, "Shop", build, "artifacts"));
                // The day digit comes from build[1], so build 41 and build 42 get different dates.
                File.WriteAllText(Path.Combine(folder, "Shop", build, "build.json"), $"{{\"scope\": \"main\", \"date\": \"2026-01-0{build[1]}T10:00:00Z\"}}");
            }
            // The using declaration disposes the started process when the test ends, and ci.Url is
            // posted as the server address below.
            using var ci = await StandIn.StartAsync("CIServerStandIn", "--folder", folder, "--user", "ci", "--password", "pw");
            var app = new ApplicationId((await DB.Applications_CreateApplicationAsync("CI Shop", null, null)).Value);
            // The cache is invalidated so that pages requested afterwards see the new application.
            ApplicationCache.Invalidate();
            // This script becomes the build script of the import at the end of the test.
            RaftItems.WriteItem(RaftItemType.OtterScript, app, "Import", "CIServer::Import-Artifacts;");
            using var client = host.CreateBehindLicenceCheckClient();

            var services = await client.GetStringAsync(SelectCIConnectionPage.BuildUrl(app) + "&SelectService=true");
            // The HTML is split on href=" and each link is cut at the next quote. HtmlDecode turns
            // encoded entities in the link back into a usable URL.
            var create = WebUtility.HtmlDecode(services.Split("href=\"").Select(h => h.Split('"')[0]).First(h => h.Contains("StandInCIService")));
            // The fields are the server URL, user, password and the credential name that is looked
            // up next.
            await ApplicationPagesTests.PostFormAsync(client, create, "Select CI Server Stand-In Project &#187;", ci.Url, "ci", "pw", "CI Shop Server");
            // Single fails if the name matches zero or several credentials, so the name must be
            // unique in the shared database.
            var credential = DB.Credentials_GetCredentials().Single(c => c.Credential_Name == "CI Shop Server").Credential_Id;
            await ApplicationPagesTests.PostFormAsync(client, CreateCIProjectPage.BuildUrl(credential, app), "Save Project", "Shop");
            // The build list is fetched before any import; its text is checked for #41 and #42 at
            // the end.
            var list = await client.GetStringAsync(ListCIServerBuildsPage.BuildUrl(app));
            var resource = DB.SecureResources_GetSecureResourceByName("Shop", app, "C").SecureResource_Id;
            var server = DB.Servers_CreateOrUpdateServer("ci-import", null).Value.ToString();
            // Only build 42 is imported, on the server created just above, using the "Import"
            // script.
            await ApplicationPagesTests.PostFormAsync(client, ImportCiBuildPage.BuildUrl(app, resource, "42", buildScriptId: RaftItemId.Parse(RaftItemType.OtterScript, app, "Import")), "Import CI Server Stand-In Build", server);

            // Order makes the comparison independent of the order the database returns builds in.
            Assert.Equal(["41", "42"], DB.CIServerBuilds_GetBuilds(resource, null).Select(b => b.CIBuild_Number).Order());
            Assert.Contains("#41", list);
            Assert.Contains("#42", list);
            // Of the two listed builds, only the imported one is linked to a BuildMaster build.
            Assert.Equal("42", Assert.Single(DB.CIServerBuilds_GetBuilds(resource, null), b => b.LastImported_Build_Id != null).CIBuild_Id);
        }

        [Fact]
        public async Task APushToAWebhookMakesABuildOfTheBranchAndAnUnknownHookIsNotFound()
        {
            var app = new ApplicationId(new DB.Context().Applications_CreateApplication("Hooked App", "MajorMinor", "Sequential").Value);
            ApplicationCache.Invalidate();
            // The release needs a pipeline. The cache is cleared after writing it so that
            // CreateRelease sees the new pipeline.
            RaftItems.WriteItem(RaftItemType.Pipeline, app, "Rel", new Pipeline { Stages = { new() { Name = "Integration" } } }.ToJson());
            PipelineCache.InvalidateAll();
            // Release 1.0 must exist so that the webhook has a release to create its build in.
            Privobex.BuildMaster.API.Releases.CreateRelease(app.Id, "Rel", "1.0");
            using var client = host.CreateBehindLicenceCheckClient();
            var types = await client.GetStringAsync(SelectBuildTriggerPage.BuildUrl(app.Id));
            var create = WebUtility.HtmlDecode(types.Split("href=\"").Select(h => h.Split('"')[0]).First(h => h.Contains("GitPushWebhook")));
            // The values are the hook name and token that the pushes below are sent with.
            await ApplicationPagesTests.PostFormAsync(client, create, "Save", "push-hook", "tok", "build", "checked");

            using var git = host.CreateBehindLicenceCheckClient();
            // Each request posts a push payload for refs/heads/feature-1, with the token in the
            // X-Hook-Token header.
            HttpRequestMessage Push(string hook, string token) => new(HttpMethod.Post, "/api/hooks/" + hook) { Headers = { { "X-Hook-Token", token } }, Content = new StringContent("{\"ref\": \"refs/heads/feature-1\", \"after\": \"abc123\"}", Encoding.UTF8, "application/json") };
            // Three cases run against the same trigger: correct hook and token, correct hook with
            // a wrong token, and a hook name that was never created.
            var pushed = await git.SendAsync(Push("push-hook", "tok"));
            var wrongToken = await git.SendAsync(Push("push-hook", "nope"));
            var unknown = await git.SendAsync(Push("no-such-hook", "tok"));

            Assert.Equal(HttpStatusCode.OK, pushed.StatusCode);
            // A successful push answers with JSON carrying the new buildId.
            var build = DB.Builds_GetBuildById((int)JObject.Parse(await pushed.Content.ReadAsStringAsync())["buildId"]);
            Assert.Equal((app.Id, "1.0"), (build.Application_Id, build.Release_Number));
            // The stored variable holds bytes; decoding them shows the branch recorded without the
            // refs/heads/ prefix.
            Assert.Equal("feature-1", Encoding.UTF8.GetString(DB.Variables_GetBuildVariables(build.Build_Id).Single(v => v.Variable_Name == "Branch").Variable_Value));
            Assert.Equal(HttpStatusCode.Forbidden, wrongToken.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        }

        [Fact]
        public async Task AnAzureConnectionIsMadeOnItsPageInTwoSteps()
        {
            using var client = host.CreateBehindLicenceCheckClient();

            // The first step takes only the tenant. Its response is a redirect whose Location is
            // the URL of the second step.
            var tenantStep = await ApplicationPagesTests.PostFormAsync(client, CreateNewAzureConnectionPage.BuildUrl(default), "Enter Azure Service Principal &#187;", "tenant-1");
            await ApplicationPagesTests.PostFormAsync(client, tenantStep.Headers.Location.OriginalString, "Create Azure Service Principal", "app-1", "s3cret", "Azure Shop", "", "checked");

            var credential = DB.Credentials_GetCredentials().Single(c => c.Credential_Name == "Azure Shop");
            var principal = Assert.IsAssignableFrom<AzureServiceCredentials>(credential.SecureCredentials);
            // The tenant is kept in ServiceUrl, and the secret is stored protected, so it is
            // compared after Unprotect. A null Application_Id means the credential is not tied to
            // an application.
            Assert.Equal(("Privobex.Extensions.Azure.Credentials.AzureServicePrincipal", "tenant-1", "app-1", "s3cret", null), (principal.GetType().FullName, principal.ServiceUrl, principal.ApplicationId, Privobex.AH.Unprotect(principal.Secret), credential.Application_Id));
        }

        [Fact]
        public async Task ARepositoryOfTheGitHostingStandInIsConnectedAndBuilt()
        {
            var folder = Path.Combine(host.Database.DataDirectory, "git-" + System.Guid.NewGuid().ToString("N"));
            var work = Path.Combine(folder, "work");
            Directory.CreateDirectory(work);
            File.WriteAllText(Path.Combine(work, "a.txt"), "one\n");
            // The commands build a one-commit main branch and clone it bare into
            // repos/team/shop.git. That folder is what the hosting process below serves as
            // team/shop.
            foreach (var args in new[] { "init -q -b main", "add .", "-c user.name=t -c user.email=t@t commit -q -m first", $"clone -q --bare . {Path.Combine(folder, "repos", "team", "shop.git")}" })
                Process.Start(new ProcessStartInfo("git", args) { WorkingDirectory = work }).WaitForExit();
            using var gitHost = await StandIn.StartAsync("GitHostingStandIn", "--folder", Path.Combine(folder, "repos"), "--user", "dev", "--password", "pw");
            // ??= sets the temp path only when no earlier test has set it.
            BuildMasterConfig.System.WebTempPath ??= Path.Combine(host.Database.DataDirectory, "web");
            var app = new ApplicationId((await DB.Applications_CreateApplicationAsync("Git Shop", null, null)).Value);
            ApplicationCache.Invalidate();
            RaftItems.WriteItem(RaftItemType.OtterScript, app, "Build", "Log-Information built;");
            using var client = host.CreateBehindLicenceCheckClient();

            var services = await client.GetStringAsync(SelectGitConnectionPage.BuildUrl(app) + "&SelectService=true");
            var create = WebUtility.HtmlDecode(services.Split("href=\"").Select(h => h.Split('"')[0]).First(h => h.Contains("StandInGitService")));
            await ApplicationPagesTests.PostFormAsync(client, create, "Select Git Hosting Stand-In Repository &#187;", gitHost.Url, "dev", "pw", "Shop Git");
            var credential = DB.Credentials_GetCredentials().Single(c => c.Credential_Name == "Shop Git").Credential_Id;
            // Owner and repository name together form the resource name team/shop used next.
            await ApplicationPagesTests.PostFormAsync(client, CreateGitRepositoryPage.BuildUrl(credential, app), "Save Repository", "team", "shop", "checked");
            var connection = GitConnection.FromSecureResourceName(app, "team/shop");
            // The sync waits for completion so that branches and commits can be read before the
            // build is created.
            await connection.BeginSyncAsync(waitForCompletion: true);
            var server = DB.Servers_CreateOrUpdateServer("git-build", null).Value.ToString();
            await ApplicationPagesTests.PostFormAsync(client, CreateGitBuildPage.BuildUrl(app, "main", secureResourceId: connection.ResourceInfo.SecureResource_Id, buildScriptId: RaftItemId.Parse(RaftItemType.OtterScript, app, "Build")), "Create Build", server);

            Assert.Equal(["main"], (await connection.GetBranchesAsync().ToListAsync()).Select(b => b.Name));
            var build = Assert.Single(DB.Builds_GetBuilds(app.Id));
            Assert.Equal(("team/shop", "main"), (build.GitRepository_Name, build.GitBranch_Name));
            // The build stores the commit hash as bytes, so it is hex-encoded in lower case to
            // compare with the hash string of the synced branch.
            Assert.Equal((await connection.GetBranchesAsync().SingleAsync()).Commit.Hash, System.Convert.ToHexStringLower(build.GitCommit_Hash));
        }
    }
}
