/*
 * Checks the target step of the configuration file deploy page. The test sets up an application, a
 * configuration file with a Prod instance, a server on the local agent and a folder under the test
 * database's data directory. It then loads the page, fetches the tree scripts, stylesheet and
 * theme image the page names, and asks the file browser handler for that server's roots and then
 * for the folder's children.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Agents.Local;
using Privobex.Serialization;
using Xunit;

namespace BuildMaster.WebApplication.Tests
{
    /// <summary>The target step of the configuration file deploy page: its folder tree of the chosen server.</summary>
    [Collection("WebApplication")]
    public sealed class ConfigurationFileDeployTargetTests(TestHost host)
    {
        [Fact]
        public async Task TheTargetStepsTreeScriptsAreServedAndTheFileBrowserListsTheLocalServersRootsAndFolders()
        {
            var app = (await DB.Applications_CreateApplicationAsync("Deploy Target App", null, null)).Value;
            ApplicationCache.Invalidate();
            var fileId = (await DB.ConfigurationFiles_CreateConfigurationFileAsync(app, "target.config")).Value;
            await DB.ConfigurationFiles_CreateConfigurationFileInstanceAsync(fileId, "Prod", null, fileContents: "a=1");
            var serverId = DB.Servers_CreateOrUpdateServer("target-local", Persistence.SerializeToPersistedObjectXml(new LocalAgent())).Value;
            // CreateDirectory returns the new sites folder; its Parent is deploy-target, the
            // folder browsed below, which then holds one subfolder and one file.
            var folder = Directory.CreateDirectory(Path.Combine(host.Database.DataDirectory, "deploy-target", "sites")).Parent.FullName;
            File.WriteAllText(Path.Combine(folder, "old.config"), "");
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync($"/configuration-files/deploy?ConfigurationFileId={fileId}&InstanceName=Prod&Path=__ahselect");
            var files = Regex.Matches(page, "(?:src|href)=\"(/(?:Resources/jstree|pages)[^\"]+)\"").Select(m => m.Groups[1].Value).ToList();
            // Posts serverId and path as a form to the file browser handler and keeps the path
            // property of each element of the JSON array it returns.
            async Task<List<string>> browse(string path) => JsonDocument.Parse(await (await client.PostAsync("/_h/file-browser", new FormUrlEncodedContent(new Dictionary<string, string> { ["serverId"] = serverId.ToString(), ["path"] = path }))).EnsureSuccessStatusCode().Content.ReadAsStringAsync())
                .RootElement.EnumerateArray().Select(e => e.GetProperty("path").GetString()).ToList();

            Assert.Matches("DeployConfigurationFilePage_Init\\('ahc\\d+','ahc\\d+'\\)", page);
            Assert.Equal(3, files.Count);
            foreach (var file in files.Append("/Resources/jstree-3.3.1/themes/default/32px.png"))
                Assert.NotEmpty(await (await client.GetAsync(file)).EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync());
            Assert.Contains("function DeployConfigurationFilePage_Init(", await client.GetStringAsync(files.Single(f => f.EndsWith(".js") && f.StartsWith("/pages"))));
            // Split('/')[1] is the first segment of the folder's absolute path, so for
            // /data/run/deploy-target the roots listed for "/" must include "/data".
            Assert.Contains("/" + folder.Split('/')[1], await browse("/"));
            // The browsed folder lists only sites, so old.config, which sits beside it, is not
            // returned.
            Assert.Equal([Path.Combine(folder, "sites")], await browse(folder));
        }
    }
}
