/*
 * Exercises the administration, reference and notification pages through the shared TestHost,
 * mostly with a client that already passes the licence check. Settings are changed through the
 * settings page's non-public Ajax method, which reflection locates and Ajax.GetUrl turns into a
 * URL, and the config cache is invalidated before values are read back. Other tests seed rows
 * through DB, post forms with ApplicationPagesTests.PostFormAsync, and check either the stored
 * data or the rendered HTML. Tests that change shared state (the extensions path,
 * high-availability mode, a cluster node row) restore it in finally, because the host is shared
 * across the collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Webhooks;
using Privobex.Web;
using Privobex.BuildMaster.Messaging;
using Privobex.BuildMaster.Web.WebApplication;
using Privobex.ServiceMessaging;
using Privobex.Web.Handlers;
using Xunit;

namespace BuildMaster.WebApplication.Tests
{
    /// <summary>The administration pages behind the licence check: settings, diagnostics and setup templates.</summary>
    [Collection("WebApplication")]
    public sealed class AdministrationPagesTests(TestHost host)
    {
        [Fact]
        public async Task AdvancedSettingsAreChangedByNameAndAnInvalidValueIsRefused()
        {
            using var client = host.CreateBehindLicenceCheckClient();
            // The page type is not public, so it is found by its full name in the web application
            // assembly.
            var page = typeof(Privobex.BuildMaster.Web.WebApplication.BuildMasterHttpModule).Assembly.GetType("Privobex.BuildMaster.Web.WebApplication.Pages.Administration.AllSettingsPage");
            // The static ChangeSetting method becomes a delegate, and Ajax.GetUrl gives the
            // address the page posts to.
            var change = Ajax.GetUrl((Func<string, object, object>)page.GetMethod("ChangeSetting", BindingFlags.NonPublic | BindingFlags.Static).CreateDelegate(typeof(Func<string, object, object>)));

            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/administration/all-settings")).StatusCode);
            var saved = await client.PostAsync(change, Form(("name", "Proxy.Port"), ("newValue", "3128")));
            var savedHost = await client.PostAsync(change, Form(("name", "Proxy.Host"), ("newValue", "proxy.local")));
            var refused = await client.PostAsync(change, Form(("name", "Proxy.Port"), ("newValue", "eighty")));
            // Invalidating the cache makes the reads below come from the stored settings.
            BuildMasterConfig.InvalidateCache();

            Assert.True(saved.IsSuccessStatusCode && savedHost.IsSuccessStatusCode);
            // A non-numeric port is refused, and 3128 from the first post stays in effect.
            Assert.False(refused.IsSuccessStatusCode);
            Assert.Equal((3128, "proxy.local"), (BuildMasterConfig.Proxy.Port, BuildMasterConfig.Proxy.Host));
        }

        [Fact]
        public async Task AManualProxyWithoutAPortIsRefusedAndNothingIsSaved()
        {
            using var client = host.CreateBehindLicenceCheckClient();

            // The values fill the form's fields in order, with the manual host but an empty port.
            var refused = await ApplicationPagesTests.PostFormAsync(client, "/administration/proxy-configuration", "Save Proxy Settings", "2", "proxy.without-port", "");
            BuildMasterConfig.InvalidateCache();

            // The refusal comes back as a validation message on a normal 200 page, not as an error
            // status.
            Assert.Equal(HttpStatusCode.OK, refused.StatusCode);
            Assert.Contains("A numeric port is required.", await refused.Content.ReadAsStringAsync());
            Assert.NotEqual("proxy.without-port", BuildMasterConfig.Proxy.Host);
        }

        [Fact]
        public async Task AnAdvancedSettingIsChangedWithoutALicenceKey()
        {
            // A signed-in administrator, rather than a client behind the licence check, reaches
            // the same Ajax method.
            using var client = await host.SignInAdministratorAsync();
            var page = typeof(Privobex.BuildMaster.Web.WebApplication.BuildMasterHttpModule).Assembly.GetType("Privobex.BuildMaster.Web.WebApplication.Pages.Administration.AllSettingsPage");
            var change = Ajax.GetUrl((Func<string, object, object>)page.GetMethod("ChangeSetting", BindingFlags.NonPublic | BindingFlags.Static).CreateDelegate(typeof(Func<string, object, object>)));

            var saved = await client.PostAsync(change, Form(("name", "Proxy.Port"), ("newValue", "8081")));
            BuildMasterConfig.InvalidateCache();

            Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
            Assert.Equal(8081, BuildMasterConfig.Proxy.Port);
        }

        [Fact]
        public async Task AWebhookOfALoadedExtensionIsCreatedThroughItsPage()
        {
            // the extension: an assembly of one webhook type, made here
            var folder = Path.Combine(host.Database.DataDirectory, "extensions-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The extension assembly is built in memory and saved to disk so the extensions
            // manager can load it like any other extension.
            var assembly = new PersistedAssemblyBuilder(new AssemblyName("PingHooks"), typeof(object).Assembly);
            var type = assembly.DefineDynamicModule("PingHooks").DefineType("PingHooks.PingWebhook", TypeAttributes.Public, typeof(Webhook));
            type.DefineDefaultConstructor(MethodAttributes.Public);
            // Public, virtual and hide-by-sig, with the base method's name and parameter types, so
            // the method overrides Webhook.ProcessRequestAsync.
            var process = type.DefineMethod(nameof(Webhook.ProcessRequestAsync), MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig, typeof(Task), [typeof(AhHttpContext), typeof(Webhooks_Extended)]).GetILGenerator();
            // The body only returns Task.CompletedTask.
            process.Emit(OpCodes.Call, typeof(Task).GetProperty(nameof(Task.CompletedTask)).GetMethod);
            process.Emit(OpCodes.Ret);
            type.CreateType();
            assembly.Save(Path.Combine(folder, "PingHooks.dll"));
            ExtensionsManager.SetEnvironmentConfiguration(folder, null, null);
            try
            {
                await ExtensionsManager.WaitForInitializationAsync();
                using var client = host.CreateBehindLicenceCheckClient();

                // The webhook type is named assembly-qualified in the query, so the page looks it
                // up in the new assembly.
                await ApplicationPagesTests.PostFormAsync(client, "/administration/webhooks/edit?WebhookType=PingHooks.PingWebhook,PingHooks", "Save", "ping-hook", "", "secret", "build");

                // The saved configuration names the emitted type.
                Assert.Contains("PingHooks.PingWebhook", Assert.Single(DB.Webhooks_GetWebhooks(true), h => h.Webhook_Name == "ping-hook").Webhook_Configuration);
            }
            finally
            {
                // Puts back the configured extension paths so later tests in the shared host load
                // the usual extensions.
                ExtensionsManager.SetEnvironmentConfiguration(BuildMasterConfig.Extensions.ExtensionsPath, BuildMasterConfig.Extensions.CommonCachePath, BuildMasterConfig.Extensions.BuiltInExtensionsPath);
            }
        }

        [Fact]
        public async Task TheDiagnosticCenterListsLogMessagesAndOneOpensWithItsDetails()
        {
            DB.LogMessages_AddMessage("Tests", 30, "First logged problem", "first details"u8.ToArray(), null, DateTime.UtcNow);
            DB.LogMessages_AddMessage("Tests", 20, "Second logged warning", null, null, DateTime.UtcNow);
            using var client = host.CreateBehindLicenceCheckClient();

            var list = await client.GetStringAsync("/administration/logs");
            // The id is looked up through the data context because the list page does not give it
            // directly.
            var id = DB.Context.Default.LogMessages_GetMessages(10, null, "Tests").Single(m => m.Message_Text == "First logged problem").LogMessage_Id;
            var entry = await client.GetStringAsync("/administration/error-log/entry?MessageId=" + id);

            Assert.Contains("First logged problem", list);
            Assert.Contains("Second logged warning", list);
            Assert.Contains("first details", entry);
        }

        [Fact]
        public async Task TheDatabaseExtensionsAndReferencePagesRender()
        {
            using var client = host.CreateBehindLicenceCheckClient();

            foreach (var url in new[] { "/administration/database", "/administration/database/tables", "/administration/extensions", "/reference", "/reference/api" })
                Assert.Equal(HttpStatusCode.OK, (await client.GetAsync(url)).StatusCode);
            Assert.Contains("Applications", await client.GetStringAsync("/administration/database/tables"));
        }

        [Fact]
        public async Task TheExtensionsPageNamesNoRequiredExtensionMissing()
        {
            using var client = host.CreateBehindLicenceCheckClient();
            // Waiting for initialization makes the page and the list below see every extension.
            await ExtensionsManager.WaitForInitializationAsync();

            var page = await client.GetStringAsync("/administration/extensions");

            Assert.DoesNotContain("Required Extensions Missing", page);
            // The loaded extensions must be exactly these four names, in sorted order.
            Assert.Equal(["PrivobexCore", "PrivobexCore.Webhooks", "Scripting", "Windows"], ExtensionsManager.GetExtensions().Where(e => e.LoadResult.Loaded).Select(e => e.Name).Order());
        }

        [Fact]
        public async Task TheFunctionsReferenceListsTheProgramsOwnFunctionsWithTheirArguments()
        {
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync("/reference/functions");

            Assert.Contains("$ReleaseNumber", page);
            Assert.Contains("$EnvironmentName", page);
            Assert.Contains("$CredentialProperty(CredentialName, PropertyName)", page);
        }

        [Fact]
        public async Task TheOperationsReferenceClosesTheLastOptionalArgumentOfAnOperation()
        {
            using var client = host.CreateBehindLicenceCheckClient();
            await ExtensionsManager.WaitForInitializationAsync();

            var page = await client.GetStringAsync("/reference/operations");

            // The last optional argument is shown in brackets, its type HTML-escaped, with the
            // closing parenthesis after it.
            Assert.Matches(@"\[In: &lt;text&gt;\]\s*\);", page);
        }

        [Fact]
        public async Task TheReferenceIsDownloadedAsAnArchiveAtItsZipAddress()
        {
            using var client = host.CreateBehindLicenceCheckClient();

            var response = await client.GetAsync("/reference/operations.zip");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("application/zip", response.Content.Headers.ContentType?.MediaType);
        }

        [Fact]
        public async Task ASetupTemplateIsCreatedFromJsonAndInvalidJsonIsRefused()
        {
            using var client = host.CreateBehindLicenceCheckClient();

            // Invalid JSON gives an error message and saves nothing under its name.
            var refused = await (await ApplicationPagesTests.PostFormAsync(client, "/administration/setup-templates/edit", "Create New", "Broken", "{ not json")).Content.ReadAsStringAsync();
            await ApplicationPagesTests.PostFormAsync(client, "/administration/setup-templates/edit", "Create New", "Web Setup", "{\"Title\":\"Web Application Setup\",\"Settings\":[]}");

            Assert.Contains("There were errors saving the setup template", refused);
            var saved = DB.SetupTemplates_GetSetupTemplates();
            Assert.DoesNotContain(saved, t => t.SetupTemplate_Name == "Broken");
            // The saved JSON can be read back into a setup template with its title.
            Assert.Equal("Web Application Setup", Privobex.BuildMaster.SetupTemplates.SetupTemplate.TryCreate(saved.Single(t => t.SetupTemplate_Name == "Web Setup")).Title);
            Assert.Contains("Web Setup", await client.GetStringAsync("/administration/setup-templates"));
        }

        [Fact]
        public async Task TheBuildTriggersPageOpensItsNewScheduledJobForm()
        {
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync("/administration/automatic-build-triggers");
            // The link's href is taken from the anchor whose text is Create New Scheduled Job.
            var link = System.Text.RegularExpressions.Regex.Match(page, "href=\"([^\"]+)\"[^>]*>Create New Scheduled Job<").Groups[1].Value;

            Assert.NotEmpty(link);
            // The href is HTML-decoded first, since entities such as &amp; in the attribute would
            // otherwise reach the URL.
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync(WebUtility.HtmlDecode(link))).StatusCode);
        }

        [Fact]
        public async Task AnInfrastructureImportCreatesItsServersAndInvalidJsonIsRefused()
        {
            using var client = host.CreateBehindLicenceCheckClient();
            const string import = "/administration/infrastructure/import";

            var refused = await (await ApplicationPagesTests.PostFormAsync(client, import, "Import", "", "", "", "{ not json")).Content.ReadAsStringAsync();
            await ApplicationPagesTests.PostFormAsync(client, import, "Import", "", "", "", "{\"servers\":[{\"name\":\"imported-web\",\"roles\":[\"imported-role\"]}],\"roles\":[{\"name\":\"imported-role\"}]}");
            // The import is queued, so it is run here before looking for the servers it creates.
            await ApplicationPagesTests.RunQueuedAsync("Import Infrastructure");

            Assert.Contains("Validation failed", refused);
            Assert.Contains(DB.Servers_GetServers(), s => s.Server_Name == "imported-web");
        }

        [Fact]
        public async Task TheServiceMonitorWritesTheServiceOutputIntoItsOutputBox()
        {
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync("/administration/service-status");
            var script = await client.GetStringAsync("/pages/administration/servicemonitorpage.cs.js");

            Assert.Contains("class=\"live-output\"", page);
            Assert.Contains("$('.live-output')", script);
        }

        [Fact]
        public async Task ANotificationIsShownWithItsMarkdownScriptAndThenCountsAsRead()
        {
            DB.Notifications_AddNotification("Upgrade ready", "See **what's new**");
            var id = DB.Notifications_GetNotifications(10, false).First(n => n.Subject_Text == "Upgrade ready").Notification_Id;
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync("/notifications/view?NotificationId=" + id);
            // Collects every script source on the page so each one can be checked below to load.
            var scripts = System.Text.RegularExpressions.Regex.Matches(page, "<script src=\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToList();

            // The markdown is sent raw, with the apostrophe HTML-escaped, for the marked script to
            // render in the browser.
            Assert.Contains("See **what&#39;s new**", page);
            Assert.Contains(scripts, s => s.Contains("marked"));
            foreach (var script in scripts)
                Assert.True((await client.GetAsync(script)).IsSuccessStatusCode, script);
            // Viewing the notification marks it read, so the list that hides read notifications
            // leaves it out.
            Assert.DoesNotContain("Upgrade ready", await client.GetStringAsync("/notifications?HideRead=true"));
        }

        [Fact]
        public async Task RestartServiceAlsoRestartsTheServiceNodes()
        {
            // a service node of a cluster, in another process: a messenger server at the node's endpoint that takes the restart
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            // The probe only picks a free loopback port and is stopped right away, so the node's
            // messenger server can bind it.
            probe.Start();
            var endpoint = "tcp://127.0.0.1:" + ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var restarted = new TaskCompletionSource();
            using var node = ServiceMessenger.CreateServer(endpoint, MessengerConfig.GetKey);
            // The handler completes restarted when the node receives the restart message.
            node.AddHandler<RestartServiceMessage, object>(_ => { restarted.TrySetResult(); return null; });
            node.Start();
            // The node row points at the messenger endpoint, with a current update date and the
            // primary flag.
            await host.Database.ExecuteAsync($"INSERT INTO \"ClusterNodes\" (\"Node_Name\", \"NodeType_Code\", \"LastUpdated_Date\", \"MessengerEndpointAddress_Text\", \"Primary_Indicator\") VALUES ('restart-node', 'S', now() AT TIME ZONE 'UTC', '{endpoint}', 'Y')");
            BuildMasterConfig.Service.HighAvailabilityMode = true;
            try
            {
                // Refreshing the messenger's client list makes it pick up the new node before the
                // restart is posted.
                await ((AggregateServiceMessengerClient)BuildMasterServiceMessenger.Messenger).UpdateAsync(true);
                using var client = host.CreateBehindLicenceCheckClient();
                var page = typeof(BuildMasterHttpModule).Assembly.GetType("Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ServiceMonitorPage");
                var restart = Ajax.GetUrl((Action)page.GetMethod("RestartWebApp", BindingFlags.NonPublic | BindingFlags.Static).CreateDelegate(typeof(Action)));

                Assert.True((await client.PostAsync(restart, Form())).IsSuccessStatusCode);
                // Fails after 10 seconds if the node never receives the restart.
                await restarted.Task.WaitAsync(TimeSpan.FromSeconds(10));
            }
            finally
            {
                // Restores the shared setting and removes the node row, so later tests see a
                // single service again.
                BuildMasterConfig.Service.HighAvailabilityMode = false;
                await host.Database.ExecuteAsync("DELETE FROM \"ClusterNodes\" WHERE \"Node_Name\" = 'restart-node'");
            }
        }

        /// <summary>
        /// Builds a form-encoded body from name and value pairs; with no pairs the body is empty.
        /// </summary>
        private static FormUrlEncodedContent Form(params (string Name, string Value)[] fields) => new(fields.Select(f => new KeyValuePair<string, string>(f.Name, f.Value)));
    }
}
