using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.CI;
using Privobex.BuildMaster.Web.WebApplication.Pages.CI;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.CI;
using Privobex.Extensibility.RaftRepositories;
using Xunit;

namespace BuildMaster.WebApplication.Tests
{
    /// <summary>The CI server, Git service and webhook types of the stand-in extension, through the connection pages.</summary>
    [Collection("WebApplication")]
    public sealed class ExtensionConnectionsTests(TestHost host)
    {
        [Fact]
        public async Task TheBuildsOfACIStandInProjectAreListedAndOneIsImported()
        {
            var folder = Path.Combine(host.Database.DataDirectory, "ci-" + System.Guid.NewGuid().ToString("N"));
            foreach (var build in new[] { "41", "42" })
            {
                Directory.CreateDirectory(Path.Combine(folder, "Shop", build, "artifacts"));
                File.WriteAllText(Path.Combine(folder, "Shop", build, "build.json"), $"{{\"scope\": \"main\", \"date\": \"2026-01-0{build[1]}T10:00:00Z\"}}");
            }
            using var ci = await StandIn.StartAsync("CIServerStandIn", "--folder", folder, "--user", "ci", "--password", "pw");
            var app = new ApplicationId((await DB.Applications_CreateApplicationAsync("CI Shop", null, null)).Value);
            RaftItems.WriteItem(RaftItemType.OtterScript, app, "Import", "CIServer::Import-Artifacts;");
            using var client = host.CreateBehindLicenceCheckClient();

            Assert.Contains("CI Server Stand-In", await client.GetStringAsync(SelectCIConnectionPage.BuildUrl(app) + "&SelectService=true"));
            var service = (await client.GetStringAsync(SelectCIConnectionPage.BuildUrl(app) + "&SelectService=true")).Split("href=\"").Select(h => h.Split('"')[0]).First(h => h.Contains("edit-credentials"));
            await ApplicationPagesTests.PostFormAsync(client, System.Net.WebUtility.HtmlDecode(service), "Select CI Server Stand-In Project &#187;", ci.Url, "ci", "pw", "CI Shop Server");
            var credential = DB.Credentials_GetCredentials().Single(c => c.Credential_Name == "CI Shop Server").Credential_Id;
            await ApplicationPagesTests.PostFormAsync(client, CreateCIProjectPage.BuildUrl(credential, app), "Save Project", "Shop");
            var list = await client.GetStringAsync(ListCIServerBuildsPage.BuildUrl(app));
            var resource = DB.SecureResources_GetSecureResourceByName("Shop", app, "C").SecureResource_Id;
            var server = DB.Servers_CreateOrUpdateServer("ci-import", null).Value.ToString();
            await ApplicationPagesTests.PostFormAsync(client, ImportCiBuildPage.BuildUrl(app, resource, "42", buildScriptId: RaftItemId.Parse(RaftItemType.OtterScript, app, "Import")), "Import CI Server Stand-In Build", server);

            Assert.Equal(["41", "42"], DB.CIServerBuilds_GetBuilds(resource, null).Select(b => b.CIBuild_Number).Order());
            Assert.Contains("#41", list);
            Assert.Contains("#42", list);
            Assert.Equal("42", Assert.Single(DB.CIServerBuilds_GetBuilds(resource, null), b => b.LastImported_Build_Id != null).CIBuild_Id);
        }
    }
}
