using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Xunit;

namespace BuildMaster.WebApplication.Tests
{
    /// <summary>No key is made here: without one, the check sends licensed pages to the licensing page.</summary>
    [Collection("WebApplication")]
    public sealed class LicensingTests(TestHost host)
    {
        [Fact]
        public async Task ALicensedPageSendsTheAdministratorToTheLicensingPage()
        {
            using var client = await host.SignInAdministratorAsync();

            var response = await client.GetAsync("/notifications");

            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            Assert.Equal("/administration/licensing", response.Headers.Location?.OriginalString);
            Assert.Contains("Licensing &amp; Activation", await client.GetStringAsync("/administration/licensing"));
        }

        [Fact]
        public async Task ATypedKeyIsRefused()
        {
            using var client = await host.SignInAdministratorAsync();

            await TestHost.PostBackAsync(client, "/administration/licensing/change-license-key", "Save", "ABCDE-FGHIJ-KLMNO-PQRST");

            Assert.Equal("ABCDE-FGHIJ-KLMNO-PQRST", BuildMasterConfig.Licensing.Key);
            Assert.Equal("/administration/licensing", (await client.GetAsync("/notifications")).Headers.Location?.OriginalString);
        }

        [Fact]
        public async Task AKeyRequestIsRefusedByTheLicenceServer()
        {
            var port = FreePort();
            var output = new DirectoryInfo(AppContext.BaseDirectory);
            var root = output;
            while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "LicenseServerStandIn")))
                root = root.Parent;
            var standIn = Path.Combine(root.FullName, "stubs", "LicenseServerStandIn", "bin", output.Parent.Name, output.Name, "LicenseServerStandIn.dll");
            using var server = Process.Start(new ProcessStartInfo("dotnet", [standIn, "--urls", $"http://127.0.0.1:{port}"]) { RedirectStandardOutput = true });
            try
            {
                await WaitForAsync(port);
                BuildMasterConfig.ServiceUrls.LicenseServer = $"http://127.0.0.1:{port}";
                var keyBefore = BuildMasterConfig.Licensing.Key;
                using var client = await host.SignInAdministratorAsync();

                var response = await TestHost.PostBackAsync(client, "/administration/licensing/request-license-key", "Request a License Key", "admin@example.test", "Ada Admin");

                Assert.Contains("Unable to request a license key", await response.Content.ReadAsStringAsync());
                Assert.Equal(keyBefore, BuildMasterConfig.Licensing.Key);
            }
            finally
            {
                server.Kill();
            }
        }

        private static int FreePort()
        {
            using var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>Waits until the stand-in answers, and sees that it refuses.</summary>
        private static async Task WaitForAsync(int port)
        {
            using var http = new HttpClient();
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync($"http://127.0.0.1:{port}/")).StatusCode);
                    return;
                }
                catch (HttpRequestException)
                {
                    await Task.Delay(100);
                }
            }

            Assert.Fail("The licence server stand-in did not start.");
        }
    }
}
