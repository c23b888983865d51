/*
 * Tests the configuration file editor's save window against an application with a pipeline and
 * releases. Each test writes a pipeline named "Rel" to the raft and clears the pipeline cache so
 * release creation finds it, then makes releases and a file with instances. It reads the editor
 * and takes two URLs from its JSON: saveUrl opens the window and saveConfigFileUrl performs the
 * save. Saves post each instance's contents as an i_<name> field together with the releases value,
 * and the tests then read the stored versions back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles;
using Xunit;

namespace BuildMaster.WebApplication.Tests
{
    /// <summary>The configuration file editor's save window.</summary>
    [Collection("WebApplication")]
    public sealed class ConfigurationFileSaveWindowTests(TestHost host)
    {
        [Fact]
        public async Task TheEditorsSaveStoresTheChangedInstanceWithTheWindowsNotesAndPutsItInTheTickedRelease()
        {
            var app = new DB.Context().Applications_CreateApplication("Save Window App", "MajorMinor", "Sequential").Value;
            ApplicationCache.Invalidate();
            Privobex.BuildMaster.Rafts.RaftItems.WriteItem(Privobex.Extensibility.RaftRepositories.RaftItemType.Pipeline, new Privobex.BuildMaster.ApplicationId(app), "Rel", new Privobex.BuildMaster.Pipelines.Pipeline().ToJson());
            Privobex.BuildMaster.Pipelines.PipelineCache.InvalidateAll();
            Privobex.BuildMaster.API.Releases.CreateRelease(app, "Rel", "1.0");
            Privobex.BuildMaster.API.Releases.CreateRelease(app, "Rel", "1.1");
            var fileId = (await DB.ConfigurationFiles_CreateConfigurationFileAsync(app, "app.config")).Value;
            await DB.ConfigurationFiles_CreateConfigurationFileInstanceAsync(fileId, "Test", null, fileContents: "t=1");
            await DB.ConfigurationFiles_CreateConfigurationFileInstanceAsync(fileId, "Prod", null, fileContents: "p=1");
            using var client = host.CreateBehindLicenceCheckClient();

            var editor = await client.GetStringAsync(EditConfigurationFilePage.BuildUrl(fileId));
            // ModifiedInstances is the URL-encoded JSON array ["Prod"], so the window lists Prod
            // as changed.
            var window = await client.GetStringAsync(Regex.Match(editor, "\"saveUrl\":\"([^\"]+)\"").Groups[1].Value + "&ModifiedInstances=%5B%22Prod%22%5D");
            // Test is posted with its contents unchanged and Prod changed from p=1 to p=2; only
            // 1.1 is named in releases.
            var save = await client.PostAsync(Regex.Match(editor, "\"saveConfigFileUrl\":\"([^\"]+)\"").Groups[1].Value, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["configFileId"] = fileId.ToString(), ["i_Test"] = "t=1", ["i_Prod"] = "p=2", ["notes"] = "from the window", ["releases"] = "1.1"
            }));

            save.EnsureSuccessStatusCode();
            // Tags are stripped first, so the text is found even though the view differences link
            // is markup.
            Assert.Contains("Prod [view differences]", Regex.Replace(window, "<[^>]+>", ""));
            var stored = DB.ConfigurationFiles_GetConfigurationFileVersion(fileId, "Prod", null).Single();
            Assert.Equal((3, "from the window"), (stored.Version_Number, stored.VersionNotes_Text));
            // Test stays at version 1 while Prod reached 3, so an instance posted unchanged gets
            // no new version.
            Assert.Equal(1, DB.ConfigurationFiles_GetConfigurationFileVersion(fileId, "Test", null).Single().Version_Number);
            Assert.Equal(3, DB.Releases_GetRelease(app, "1.1").ReleaseConfigurationFiles.Single().Version_Number);
            Assert.Empty(DB.Releases_GetRelease(app, "1.0").ReleaseConfigurationFiles);
        }

        [Fact]
        public async Task TheWindowPassesOnTheOnlyReleasesUnshownTickAndOfTwoReleasesTheTickedOneOnly()
        {
            var app = new DB.Context().Applications_CreateApplication("One Release App", "MajorMinor", "Sequential").Value;
            ApplicationCache.Invalidate();
            Privobex.BuildMaster.Rafts.RaftItems.WriteItem(Privobex.Extensibility.RaftRepositories.RaftItemType.Pipeline, new Privobex.BuildMaster.ApplicationId(app), "Rel", new Privobex.BuildMaster.Pipelines.Pipeline().ToJson());
            Privobex.BuildMaster.Pipelines.PipelineCache.InvalidateAll();
            Privobex.BuildMaster.API.Releases.CreateRelease(app, "Rel", "1.0");
            var fileId = (await DB.ConfigurationFiles_CreateConfigurationFileAsync(app, "app.config")).Value;
            await DB.ConfigurationFiles_CreateConfigurationFileInstanceAsync(fileId, "Prod", null, fileContents: "p=1");
            using var client = host.CreateBehindLicenceCheckClient();
            var editor = await client.GetStringAsync(EditConfigurationFilePage.BuildUrl(fileId));
            async Task save(string contents, string releases) => (await client.PostAsync(Regex.Match(editor, "\"saveConfigFileUrl\":\"([^\"]+)\"").Groups[1].Value, new FormUrlEncodedContent(new Dictionary<string, string> { ["configFileId"] = fileId.ToString(), ["i_Prod"] = contents, ["releases"] = releases }))).EnsureSuccessStatusCode();
            // Posts the window's form with Save and the values in field order, then takes the
            // "Releases" string from the JSON in its answer, or an empty string if none is found.
            async Task<string> window(params string[] values) => Regex.Match(await (await ApplicationPagesTests.PostFormAsync(client, Regex.Match(editor, "\"saveUrl\":\"([^\"]+)\"").Groups[1].Value, "Save", values)).Content.ReadAsStringAsync(), "\"Releases\":\"([^\"]*)\"").Groups[1].Value;
            int version(string release) => DB.Releases_GetRelease(app, release).ReleaseConfigurationFiles.Single().Version_Number;

            await save("p=2", "1.0");
            // With one release, the window is posted with no values and what it returns is passed
            // on as the save's releases; the final check shows this save reached 1.0.
            await save("p=3", await window());
            Privobex.BuildMaster.API.Releases.CreateRelease(app, "Rel", "1.1");
            // With two releases, the first field is left unticked and the second ticked. Version 4
            // landing in 1.1 alone shows the second field belongs to 1.1.
            await save("p=4", await window("", "checked"));

            Assert.Equal((3, 4), (version("1.0"), version("1.1")));
        }
    }
}
