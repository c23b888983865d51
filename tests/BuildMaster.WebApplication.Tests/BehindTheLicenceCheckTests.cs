using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace BuildMaster.WebApplication.Tests
{
    [Collection("WebApplication")]
    public sealed class BehindTheLicenceCheckTests(TestHost host)
    {
        [Fact]
        public async Task TheHomePageRendersForTheSignedInUser()
        {
            using var client = host.CreateBehindLicenceCheckClient();

            var response = await client.GetAsync("/");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("<title>System Overview", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task TheUserPreferencesTurnOnDarkModeForTheUser()
        {
            using var client = host.CreateBehindLicenceCheckClient();

            await TestHost.PostBackAsync(client, "/users/preferences", "Save", "", "checked");

            Assert.Contains("darkmode.buildmaster.css", await client.GetStringAsync("/"));
            await TestHost.PostBackAsync(client, "/users/preferences", "Save", "", "");
            Assert.DoesNotContain("darkmode.buildmaster.css", await client.GetStringAsync("/"));
        }

        [Fact]
        public async Task TheNotificationsPageRendersForTheSignedInUser()
        {
            using var client = host.CreateBehindLicenceCheckClient();

            var response = await client.GetAsync("/notifications");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("Notifications", await response.Content.ReadAsStringAsync());
        }
    }
}
