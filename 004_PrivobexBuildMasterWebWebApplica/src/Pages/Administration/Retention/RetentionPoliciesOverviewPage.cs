using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.RetentionPolicies;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Retention
{
    /// <summary>
    /// The retention policies the service runs to purge old releases, builds, logs and artifacts.
    /// </summary>
    [PageTitle("Retention Policies")]
    [CanonicalUrl("/administration/retention-policies")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
    internal sealed class RetentionPoliciesOverviewPage : BuildMasterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<RetentionPoliciesOverviewPage>();

        protected override async Task CreateChildControlsAsync()
        {
            var policies = await DB.RetentionPolicies_GetRetentionPoliciesAsync(null);

            var table = new StyledTable(
                new StyledTableHeaderRow("Name", "Purges", "Environment", "Keep", "Active"),
                policies.OrderBy(p => p.GetFriendlyName()).Select(p => new StyledTableRow(
                    p.GetFriendlyName(),
                    p.PurgeType_Code,
                    p.PurgeIn_Environment_Name ?? "(any)",
                    p.Retention_Size?.ToString() ?? "(all)",
                    p.Active_Indicator ? "Yes" : "No"
                ))
            );

            if (policies.Count == 0)
                table.Rows.Add(new StyledTableRow(new StyledTableCell("There are no retention policies.") { ColumnSpan = 5 }));

            this.MainContent.Add(
                new SimpleAdministrationBanner("Retention Policies"),
                new ContentContainer(table)
            );
        }
    }
}
