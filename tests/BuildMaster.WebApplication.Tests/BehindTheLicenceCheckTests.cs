using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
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
        public async Task AManualTaskOfTheUserIsListedUntilMarkedComplete()
        {
            var executionId = (int)await host.Database.ScalarAsync("INSERT INTO \"Executions\" (\"ExecutionMode_Code\", \"ExecutionRunState_Code\", \"CreatedOn_Date\", \"Start_Date\") VALUES ('M', 'X', now(), now()) RETURNING \"Execution_Id\"");
            DB.Executions_CreateOrUpdateManualAction(executionId, null, "Check the smoke detectors", "Before the deploy.", "Admin", null);
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync("/users/open-tasks");
            Assert.Contains("Check the smoke detectors", page);
            var complete = WebUtility.HtmlDecode(Regex.Match(page, "AhWeb.Action\\(&quot;(.+?)&quot;").Groups[1].Value);
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsync(complete, null)).StatusCode);

            page = await client.GetStringAsync("/users/open-tasks");
            Assert.DoesNotContain("Check the smoke detectors", page);
            Assert.Contains("There are no manual actions requiring your attention at this time.", page);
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
