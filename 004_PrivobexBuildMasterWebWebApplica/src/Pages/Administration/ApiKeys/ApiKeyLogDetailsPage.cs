/*
 * Shows one API key access log entry in a modal window. The log row is looked up by the
 * AccessLogId query-string value. Its key, request line, IP address, status code and date go into
 * a table above the request and response bodies.
 */
using Privobex.BuildMaster.Data;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ApiKeys
{
    [ModalPage(MinimumWidth = 720, MinimumHeight = 550)]
    [CanonicalUrl("/administration/api-keys/access-logs/details")]
    [PageTitle("API Key Log Details")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.Admin_ManageSecurity)]
    internal sealed class ApiKeyLogDetailsPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Builds the link used by the access-log list, passing the log id as the AccessLogId
        /// argument that this page binds.
        /// </summary>
        public static string BuildUrl(int accessLogId) => BuildUrl<ApiKeyLogDetailsPage>(Arg("AccessLogId", accessLogId));

        [QueryStringArgument]
        public int AccessLogId { get; set; }

        protected override void CreateChildControls()
        {
            var log = DB.ApiKeys_GetAccessLog(this.AccessLogId);

            this.MainContent.Add(
                new StyledTable(
                    new StyledTableRow("API key:", log.ApiKey_Text),
                    new StyledTableRow("URL:", $"{log.Request_Method} {log.Request_Url}"),
                    new StyledTableRow("IP address:", log.Request_Ip_Address),
                    new StyledTableRow("Response code:", log.Response_StatusCode),
                    new StyledTableRow("Date:", WUtil.FormatUtcDateTime(log.Request_Date))
                ),
                new H3("Request body:"),
                new Pre(PrivobexLib.UTF8Encoding.GetString(log.Request_Body ?? new byte[0])),
                new H3("Response body:"),
                new Pre(PrivobexLib.UTF8Encoding.GetString(log.Response_Body ?? new byte[0]))
            );
        }
    }
}
