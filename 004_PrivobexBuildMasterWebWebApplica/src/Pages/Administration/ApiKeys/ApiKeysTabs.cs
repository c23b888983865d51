/*
 * Builds the two-tab strip shared by the API key administration pages. One tab links the key list
 * and the other its access logs, and the tab the caller names is shown as selected.
 */
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ApiKeys;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ApiKeys
{
    internal sealed class ApiKeysTabs : SimplePageControl
    {
        public enum SelectedTab
        {
            ApiKeys,
            ApiKeyLogs
        }

        public ApiKeysTabs(SelectedTab selectedTab)
        {
            // Each tab compares itself with the same argument, so for either enum value exactly
            // one of the two tabs is selected.
            this.Controls.Add(new UnderlinedTabs(
                new Tab(
                    new A(ApiKeysOverviewPage.BuildUrl(), "API Keys"),
                    selected: selectedTab==SelectedTab.ApiKeys
                ),
                new Tab(
                    new A(ApiKeyLogsPage.BuildUrl(), "Access Logs"),
                    selected: selectedTab == SelectedTab.ApiKeyLogs
                )
            ));
        }

    }
}
