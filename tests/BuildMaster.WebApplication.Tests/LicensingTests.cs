/*
 * Tests the licence check with no valid key in place: a signed-in administrator asking for a
 * licensed page is redirected to the licensing page, a typed key is stored yet still redirected,
 * and a key request refused by the licence server leaves the key unchanged. The last test points
 * BuildMasterConfig.ServiceUrls.LicenseServer at a server that answers 403 and checks the refusal
 * was logged in the database.
 */
using System.Net;
using System.Net.Http;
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

            // The key is saved as typed, as the first assertion shows, yet the check still
            // redirects, so storing a key does not by itself pass the licence check.
            await TestHost.PostBackAsync(client, "/administration/licensing/change-license-key", "Save", "ABCDE-FGHIJ-KLMNO-PQRST");

            Assert.Equal("ABCDE-FGHIJ-KLMNO-PQRST", BuildMasterConfig.Licensing.Key);
            Assert.Equal("/administration/licensing", (await client.GetAsync("/notifications")).Headers.Location?.OriginalString);
        }

        [Fact]
        public async Task AKeyRequestIsRefusedByTheLicenceServer()
        {
            using var server = await StandIn.StartAsync("LicenseServerStandIn");
            // Confirms first that the server answers 403 to a plain GET, so the failure below
            // comes from that refusal.
            Assert.Equal(HttpStatusCode.Forbidden, (await new HttpClient().GetAsync(server.Url)).StatusCode);
            BuildMasterConfig.ServiceUrls.LicenseServer = server.Url;
            var keyBefore = BuildMasterConfig.Licensing.Key;
            using var client = await host.SignInAdministratorAsync();

            // The two values fill the request form, an e-mail address and a name, after which the
            // page shows its error text.
            var response = await TestHost.PostBackAsync(client, "/administration/licensing/request-license-key", "Request a License Key", "admin@example.test", "Ada Admin");

            Assert.Contains("Unable to request a license key", await response.Content.ReadAsStringAsync());
            Assert.Equal(keyBefore, BuildMasterConfig.Licensing.Key);
            // the web application's error log (in the database) says why
            Assert.Equal(1L, await host.Database.ScalarAsync("SELECT count(*) FROM \"LogMessages\" WHERE \"Category_Name\" = 'Licensing' AND \"Message_Text\" LIKE '%refused the request (403)%'"));
        }
    }
}
