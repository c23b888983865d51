/*
 * Lists API key access logs as a table whose date cells open the details modal. The ApiKeyId
 * argument can filter the list to one key, and the Count argument limits how many entries are
 * fetched. The page sits under an Administration / API Keys breadcrumb, with tabs that switch
 * between the key list and these logs.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ApiKeys
{
    [CanonicalUrl("/administration/api-keys/access-logs")]
    [PageTitle("API Key Access Logs")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.Admin_ManageSecurity)]
    internal sealed class ApiKeyLogsPage : BuildMasterSimplePage
    {
        [QueryStringArgument(IsOptional = true)]
        public int? ApiKeyId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Count { get; set; }

        public static string BuildUrl(int? apiKeyId = null) => BuildUrl<ApiKeyLogsPage>(Arg("ApiKeyId", apiKeyId));

        protected override void CreateChildControls()
        {
            var apiKeyId = this.ApiKeyId;

            // A Count of "all" passes null as the limit. A number is used as given, and anything
            // AH.ParseInt does not turn into a number, such as "abc", falls back to 25.
            int? count = this.Count == "all" ? null : (AH.ParseInt(this.Count) ?? 25);

            var logs = DB.ApiKeys_GetAccessLogs(apiKeyId, count);
            // The placeholder row is always added but is visible only when the query returned no
            // logs. Each log row links its formatted UTC date to ApiKeyLogDetailsPage.
            var table = new StyledTable(
                new StyledTableHeaderRow("Date", "API Key", "Request URL", "Response Code"),
                from log in logs
                select new StyledTableRow(
                    new ModalHyperLink(ApiKeyLogDetailsPage.BuildUrl(log.ApiKeyAccessLog_Id), WUtil.FormatUtcDateTime(log.Request_Date)),
                    log.ApiKey_Text,
                    log.Request_Url,
                    log.Response_StatusCode
                ),
                new StyledTableRow(new StyledTableCell("There are no API request logs.") { ColumnSpan = 5 }) { Visible = logs.Count == 0 }
            );

            this.MainContent.Add(
                new BreadcrumbBanner
                {
                    { "Administration", AdministrationOverviewPage.BuildUrl() },
                    { "API Keys", ApiKeysOverviewPage.BuildUrl() },
                    this.Title
                },
                new ContentContainer(
                    new ApiKeysTabs(ApiKeysTabs.SelectedTab.ApiKeyLogs),
                    new BorderBox(table)
                )
            );
        }

        /// <summary>
        /// Two-tab strip linking the key list and the access logs. A tab is marked selected when
        /// its enum value equals selectedTab. The logs tab URL carries no key id, so following it
        /// drops any key filter.
        /// </summary>
        internal sealed class ApiKeysTabs : SimplePageControl
        {
            public ApiKeysTabs(SelectedTab selectedTab)
            {
                this.Controls.Add(
                    new UnderlinedTabs(
                        new Tab(new A(ApiKeysOverviewPage.BuildUrl(), "API Keys"), selectedTab == SelectedTab.ApiKeys),
                        new Tab(new A(ApiKeyLogsPage.BuildUrl(), "Access Logs"), selectedTab == SelectedTab.ApiKeyLogs)
                    )
                );
            }

            public enum SelectedTab
            {
                ApiKeys,
                ApiKeyLogs
            }
        }
    }
}
