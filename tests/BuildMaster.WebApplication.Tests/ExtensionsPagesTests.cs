/*
 * Tests that extensions reach the extension list by three routes: installed from a package feed,
 * uploaded through the upload page, and uploaded or deleted while a service node in another
 * process must be told to restart. Each test calls UseFolders first, which points the shared
 * BuildMasterConfig extension and cache paths at a fresh folder for this instance; Installed then
 * finds the loaded extension by that path prefix. The test assembly itself is the extension's
 * payload, zipped by Pack into a package or posted as a file, so finding its FeedHello operation
 * shows the code was loaded. Dispose puts the feed URL back, clears both paths, then reloads the
 * extension manager and waits for it, so later tests in the shared WebApplication collection see
 * the default extensions.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Messaging;
using Privobex.BuildMaster.Web.WebApplication;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.ServiceMessaging;
using Xunit;

namespace BuildMaster.WebApplication.Tests
{
    /// <summary>
    /// Extensions installed from the feed (the package feed's stand-in) and uploaded, each loaded at once. This test assembly,
    /// packed or copied under another name, stands as the extension.
    /// </summary>
    [Collection("WebApplication")]
    public sealed class ExtensionsPagesTests(TestHost host) : IDisposable
    {
        /// <summary>
        /// A new GUID for each test instance, since xUnit makes one instance per test, so each test
        /// gets its own folder under the database's data directory and never sees another test's
        /// extensions.
        /// </summary>
        private readonly string folder = Path.Combine(host.Database.DataDirectory, "ext-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Read at construction, before any test changes it, so Dispose can put the configured feed
        /// URL back.
        /// </summary>
        private readonly string feedUrl = BuildMasterConfig.Extensions.UpdateFeedUrl;

        private string Extensions => Path.Combine(this.folder, "Extensions");

        /// <summary>
        /// Each test calls this before anything else; the paths are global configuration, so they
        /// stay in force until Dispose clears them.
        /// </summary>
        private void UseFolders()
        {
            BuildMasterConfig.Extensions.ExtensionsPath = this.Extensions;
            BuildMasterConfig.Extensions.CommonCachePath = Path.Combine(this.folder, "Cache");
            Directory.CreateDirectory(this.Extensions);
        }

        /// <summary>
        /// SingleOrDefault gives null when nothing under this test's folder is loaded, which is how
        /// the delete assertions check removal; it throws if two extensions sit under the folder.
        /// </summary>
        private PrivobexExtension Installed() => ExtensionsManager.GetExtensions().SingleOrDefault(e => e.Path.StartsWith(this.Extensions));

        /// <summary>
        /// Writes a package zip holding an upack.json manifest with the name FeedHello and the
        /// given version, plus this test assembly as package/FeedHello.dll, so only the manifest's
        /// version tells the two packages apart.
        /// </summary>
        private static void Pack(string file, string version)
        {
            using var zip = ZipFile.Open(file, ZipArchiveMode.Create);
            // The writer is disposed in its own block so the manifest entry is closed before the
            // next entry is created, because a zip opened in Create mode allows only one entry
            // open for writing at a time.
            using (var writer = new StreamWriter(zip.CreateEntry("upack.json").Open()))
                writer.Write("{\"name\":\"FeedHello\",\"version\":\"" + version + "\"}");
            zip.CreateEntryFromFile(typeof(ExtensionsPagesTests).Assembly.Location, "package/FeedHello.dll");
        }

        [Fact]
        public async Task AnExtensionFromTheFeedIsInstalledAtItsNewestVersionLoadedAndDeleted()
        {
            this.UseFolders();
            var feed = Path.Combine(this.folder, "Feed");
            Directory.CreateDirectory(feed);
            Pack(Path.Combine(feed, "FeedHello.1.0.0.upack"), "1.0.0");
            Pack(Path.Combine(feed, "FeedHello.1.1.0.upack"), "1.1.0");
            // Serves the packages in the Feed folder; its Url, with a trailing slash, becomes the
            // configured update feed.
            using var server = await StandIn.StartAsync("PackageFeedStandIn", "--folder", feed);
            BuildMasterConfig.Extensions.UpdateFeedUrl = server.Url + "/";
            using var client = host.CreateBehindLicenceCheckClient();

            // with two versions on the feed, the overview offers the newest
            Assert.Matches("FeedHello(.|\\n)*1\\.1\\.0", await client.GetStringAsync("/administration/extensions"));
            // Updates only the named extension; with 1.0.0 and 1.1.0 on the feed, the package
            // written to the extensions folder must carry 1.1.0, which the next statement reads
            // from its manifest.
            await new ExtensionUpdater(["FeedHello"]).UpdateAsync();

            using (var zip = ZipFile.OpenRead(Path.Combine(this.Extensions, "FeedHello.upack")))
                Assert.Equal("1.1.0", (string)JsonNode.Parse(zip.GetEntry("upack.json").Open())["version"]);
            var installed = this.Installed();
            Assert.True(installed.LoadResult.Loaded);
            // The operation is looked up by the namespace and alias attributes on FeedHello below,
            // so a match shows the package's assembly was loaded and not merely copied.
            Assert.Equal(typeof(FeedHello).FullName, ExtensionsManager.TryGetOperation("FeedOps", "Feed-Hello")?.FullName);

            // The delete goes through the page's postback, as a click on its button would;
            // Installed then returns null once the manager no longer lists the extension.
            await TestHost.PostBackAsync(client, DeleteExtensionPage.BuildUrl(installed.Name), "Delete Extension");
            Assert.Null(this.Installed());
        }

        [Fact]
        public async Task AnUploadedExtensionIsListedAtOnce()
        {
            this.UseFolders();
            using var client = host.CreateBehindLicenceCheckClient();
            var url = UploadExtensionPage.BuildUrl();
            var page = await client.GetStringAsync(url);
            // The form replays what a browser sends: the Upload link's control name as the event
            // target, the page's CSRF token and the file input's name, each scraped from the page
            // by a regex, with Uploaded.dll as the file name the stored file takes.
            var form = new MultipartFormDataContent
            {
                { new StringContent(Regex.Match(page, "<a [^>]*name=\"([^\"]+)\"[^>]*>Upload</a>").Groups[1].Value), "__AhEventTarget" },
                { new StringContent(Regex.Match(page, "name=\"__AhCsrf\" value=\"([^\"]+)\"").Groups[1].Value), "__AhCsrf" },
                { new ByteArrayContent(File.ReadAllBytes(typeof(ExtensionsPagesTests).Assembly.Location)), Regex.Match(page, "<input [^>]*type=\"file\"[^>]*name=\"([^\"]+)\"").Groups[1].Value, "Uploaded.dll" }
            };
            await client.PostAsync(url, form);

            // Checked straight after the post with no reload of the manager, so the upload itself
            // must make the extension listed.
            Assert.Equal(Path.Combine(this.Extensions, "Uploaded.dll"), this.Installed()?.Path);
        }

        [Fact]
        public async Task AnUploadedOrDeletedExtensionIsReloadedByTheServiceInItsOwnProcessToo()
        {
            this.UseFolders();
            // the service in another process: a messenger server at a service node's endpoint that takes the restart that reloads its extensions
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var endpoint = "tcp://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Starts at zero; each RestartServiceMessage the node receives releases one count, so
            // each WaitAsync below consumes exactly one restart.
            using var restarts = new SemaphoreSlim(0);
            using var node = ServiceMessenger.CreateServer(endpoint, MessengerConfig.GetKey);
            node.AddHandler<RestartServiceMessage, object>(_ => { restarts.Release(); return null; });
            node.Start();
            // Registers the endpoint as a primary service node; the finally block deletes this row
            // and turns high-availability mode off again, because the database and configuration
            // are shared by the whole collection.
            await host.Database.ExecuteAsync($"INSERT INTO \"ClusterNodes\" (\"Node_Name\", \"NodeType_Code\", \"LastUpdated_Date\", \"MessengerEndpointAddress_Text\", \"Primary_Indicator\") VALUES ('extensions-node', 'S', now() AT TIME ZONE 'UTC', '{endpoint}', 'Y')");
            BuildMasterConfig.Service.HighAvailabilityMode = true;
            try
            {
                // Updated before the upload so the client's view includes the node inserted above.
                await ((AggregateServiceMessengerClient)BuildMasterServiceMessenger.Messenger).UpdateAsync(true);
                using var client = host.CreateBehindLicenceCheckClient();
                var page = await client.GetStringAsync(UploadExtensionPage.BuildUrl());
                await client.PostAsync(UploadExtensionPage.BuildUrl(), new MultipartFormDataContent
                {
                    { new StringContent(Regex.Match(page, "<a [^>]*name=\"([^\"]+)\"[^>]*>Upload</a>").Groups[1].Value), "__AhEventTarget" },
                    { new StringContent(Regex.Match(page, "name=\"__AhCsrf\" value=\"([^\"]+)\"").Groups[1].Value), "__AhCsrf" },
                    { new ByteArrayContent(File.ReadAllBytes(typeof(ExtensionsPagesTests).Assembly.Location)), Regex.Match(page, "<input [^>]*type=\"file\"[^>]*name=\"([^\"]+)\"").Groups[1].Value, "Uploaded.dll" }
                });
                // The ten-second bound turns a missing message into a failure with this text
                // instead of a hang.
                Assert.True(await restarts.WaitAsync(TimeSpan.FromSeconds(10)), "The upload did not tell the service.");

                // Installed() is dereferenced directly, so this relies on the upload having listed
                // the extension.
                await TestHost.PostBackAsync(client, DeleteExtensionPage.BuildUrl(this.Installed().Name), "Delete Extension");
                Assert.Null(this.Installed());
                // A second release is needed here, because the upload's one was already consumed
                // by the first wait.
                Assert.True(await restarts.WaitAsync(TimeSpan.FromSeconds(10)), "The delete did not tell the service.");
            }
            finally
            {
                BuildMasterConfig.Service.HighAvailabilityMode = false;
                await host.Database.ExecuteAsync("DELETE FROM \"ClusterNodes\" WHERE \"Node_Name\" = 'extensions-node'");
            }
        }

        /// <summary>
        /// Runs after each test, passed or failed; the blocking wait lets the extension manager
        /// finish reloading from the default paths before the next test in the collection starts.
        /// </summary>
        public void Dispose()
        {
            BuildMasterConfig.Extensions.UpdateFeedUrl = this.feedUrl;
            BuildMasterConfig.Extensions.ExtensionsPath = null;
            BuildMasterConfig.Extensions.CommonCachePath = null;
            ExtensionsManager.Reload();
            ExtensionsManager.WaitForInitializationAsync().GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// The type TryGetOperation("FeedOps", "Feed-Hello") must resolve to; it has no body because
    /// only its registration from the loaded assembly is checked.
    /// </summary>
    [ScriptAlias("Feed-Hello")]
    [ScriptNamespace("FeedOps")]
    public sealed class FeedHello : Operation
    {
    }
}
