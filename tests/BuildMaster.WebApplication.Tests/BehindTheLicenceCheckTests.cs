/*
 * Requests pages and files through clients from the shared TestHost and checks what a user sees
 * past the licence check: the home page, robots.txt, the dark-mode preference, the stylesheets,
 * scripts and images that pages link, the top bar's application search, open manual tasks and
 * notifications. Tests that need data write it first through DB calls or raw SQL. They then read
 * the rendered HTML and use regular expressions to pull out the URLs the page names, and request
 * those.
 */
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles;
using Xunit;
using ApplicationId = Privobex.BuildMaster.ApplicationId;

namespace BuildMaster.WebApplication.Tests
{
    /// <summary>
    /// Tests in the "WebApplication" collection are not run in parallel with each other, and each
    /// one receives the TestHost passed to the constructor.
    /// </summary>
    [Collection("WebApplication")]
    public sealed class BehindTheLicenceCheckTests(TestHost host)
    {
        [Fact]
        public async Task TheHomePageRendersForTheSignedInUser()
        {
            using var client = host.CreateBehindLicenceCheckClient();

            var response = await client.GetAsync("/");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var page = await response.Content.ReadAsStringAsync();
            Assert.Contains("<title>System Overview", page);
            Assert.Contains(TestHost.NewsTitle, page);
        }

        [Fact]
        public async Task RobotsAreKeptFromTheAjaxMethodsAndTheApi()
        {
            using var client = host.CreateBehindLicenceCheckClient();

            var robots = await client.GetStringAsync("/robots.txt");

            // Line endings are normalised before comparing, so the check holds whether the file is
            // served with \r\n or \n. The whole body must match, so any extra rule fails the test.
            Assert.Equal("User-agent: *\nDisallow: /0x44/\nDisallow: /api/\n", robots.ReplaceLineEndings("\n"));
        }

        [Fact]
        public async Task TheUserPreferencesTurnOnDarkModeForTheUser()
        {
            using var client = host.CreateBehindLicenceCheckClient();

            // The preferences form is posted with Save pressed and its values in field order. The
            // second value, "checked", ticks the box that the next assertion shows turns dark mode
            // on; posting it empty again turns dark mode off.
            await TestHost.PostBackAsync(client, "/users/preferences", "Save", "", "checked");

            Assert.Contains("darkmode.buildmaster.css", await client.GetStringAsync("/"));
            await TestHost.PostBackAsync(client, "/users/preferences", "Save", "", "");
            Assert.DoesNotContain("darkmode.buildmaster.css", await client.GetStringAsync("/"));
        }

        [Fact]
        public async Task TheStylesheetsThatPagesNameAreServedWhereTheyAsk()
        {
            DB.Calendars26_CreateOrUpdateCalendar("Default", null, null);
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync("/calendar26");
            // Collects the href of every stylesheet link in page order; only links written with
            // rel before href are matched.
            var stylesheets = Regex.Matches(page, "<link rel=\"stylesheet\" href=\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToList();

            Assert.Contains("table.calendar", await client.GetStringAsync(Assert.Single(stylesheets, s => s.EndsWith("calendaroverview26page.cs.css"))));
            // The leading slash keeps names that end the same way, such as
            // darkmode.buildmaster.css, from matching as well, so Assert.Single sees one link.
            var baseStylesheet = await client.GetStringAsync(Assert.Single(stylesheets, s => s.EndsWith("/buildmaster.css")));
            Assert.Contains(".application-image.Icon16 {", baseStylesheet);
            Assert.Contains(".simple-filter {", baseStylesheet);
        }

        [Fact]
        public async Task ThePendingChangesScriptAndStylesheetsAndThePicturesThatPagesNameAreServed()
        {
            var app = new ApplicationId(new DB.Context().Applications_CreateApplication("Served Files App", "MajorMinor", "Sequential").Value);
            ApplicationCache.Invalidate();
            var fileId = (await DB.ConfigurationFiles_CreateConfigurationFileAsync(app, "served.config")).Value;
            await DB.ConfigurationFiles_CreateConfigurationFileInstanceAsync(fileId, "Prod", null, fileContents: "a=1");
            using var client = host.CreateBehindLicenceCheckClient();

            var pending = await client.GetStringAsync(PendingDiffsPage.BuildUrl(fileId, "Prod", 1));
            var reference = await client.GetStringAsync("/reference");

            Assert.Contains("<link rel=\"stylesheet\" href=\"/Resources/Monaco/vs/editor/editor.main.css\" />", pending);
            Assert.Contains("function BmPendingDiffsPage_Init(", await client.GetStringAsync("/pages/configfiles/pendingdiffspage.cs.js"));
            Assert.Contains(".diff-editor", await client.GetStringAsync("/Controls/MonacoDiffEditor.cs.css"));
            Assert.Contains(".diff-editor", await client.GetStringAsync("/pages/configfiles/pendingdiffspage.cs.css"));
            // Every img src on the reference page, plus one loading image the page does not name.
            // A count of five therefore means the reference page must show exactly four images.
            var pictures = Regex.Matches(reference, "<img src=\"([^\"]+)\"").Select(m => m.Groups[1].Value).Append("/Resources/Images/pipelines/status-loading.gif").ToList();
            Assert.Equal(5, pictures.Count);
            // EnsureSuccessStatusCode throws on any failing status, so each picture must be served
            // and must carry an image/ content type.
            foreach (var picture in pictures)
                Assert.StartsWith("image/", (await client.GetAsync(picture)).EnsureSuccessStatusCode().Content.Headers.ContentType.MediaType);
        }

        [Fact]
        public async Task TheTopBarsApplicationSearchGetsTheSelect2BuildThatTakesItsHiddenInput()
        {
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync("/");
            var select2 = Regex.Match(page, "<script src=\"([^\"]*/select2[^\"]*\\.js)\"").Groups[1].Value;

            // The search box is a hidden input, so the select2 build served must include the
            // compat inputData module that works with one; only the first matching script tag is
            // fetched.
            Assert.Contains("<input type=\"hidden\" id=\"privobex-bm-appnav\" />", page);
            Assert.Contains("select2/compat/inputData", await client.GetStringAsync(select2));
        }

        [Fact]
        public async Task AManualTaskOfTheUserIsListedUntilMarkedComplete()
        {
            // The manual action needs an execution to belong to, so one row is inserted with SQL.
            // RETURNING hands back its id, which ScalarAsync yields as an object and which is cast
            // to int.
            var executionId = (int)await host.Database.ScalarAsync("INSERT INTO \"Executions\" (\"ExecutionMode_Code\", \"ExecutionRunState_Code\", \"CreatedOn_Date\", \"Start_Date\") VALUES ('M', 'X', now(), now()) RETURNING \"Execution_Id\"");
            DB.Executions_CreateOrUpdateManualAction(executionId, null, "Check the smoke detectors", "Before the deploy.", "Admin", null);
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync("/users/open-tasks");
            Assert.Contains("Check the smoke detectors", page);
            // The page writes the completion call as AhWeb.Action with the URL quoted inside an
            // HTML attribute, so the quotes arrive as &quot;. The lazy match stops at the first
            // closing one, and HtmlDecode turns encoded characters in the URL back before it is
            // posted.
            var complete = WebUtility.HtmlDecode(Regex.Match(page, "AhWeb.Action\\(&quot;(.+?)&quot;").Groups[1].Value);
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsync(complete, null)).StatusCode);

            page = await client.GetStringAsync("/users/open-tasks");
            Assert.DoesNotContain("Check the smoke detectors", page);
            Assert.Contains("There are no manual actions requiring your attention at this time.", page);
        }

        [Fact]
        public async Task TheNotificationsPageListsNotificationsAndMarksThemRead()
        {
            DB.Notifications_AddNotification("Disk space is low", "Below 1 GB.");
            // The first notification is marked read before the second is added, so the page holds
            // one read item and one unread item.
            DB.Notifications_SetReadIndicator(DB.Notifications_GetNotifications(1, false)[0].Notification_Id, true);
            DB.Notifications_AddNotification("An agent is lost", "Not seen for an hour.");
            using var client = host.CreateBehindLicenceCheckClient();

            var page = await client.GetStringAsync("/notifications");
            Assert.Contains("Disk space is low", page);
            Assert.Matches("<td class=\"unread\"><a [^>]*>An agent is lost</a>", page);
            Assert.DoesNotContain("Disk space is low", await client.GetStringAsync("/notifications?HideRead=true"));

            // After this postback no row may have class unread, which covers every notification
            // listed, not only the two added here.
            await TestHost.PostBackAsync(client, "/notifications", "mark all as read");
            Assert.DoesNotContain("class=\"unread\"", await client.GetStringAsync("/notifications"));
        }
    }
}
