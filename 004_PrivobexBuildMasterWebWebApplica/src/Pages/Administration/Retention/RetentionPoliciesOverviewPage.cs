/*
 * Lists every retention policy in a table sorted by friendly name, with edit and delete links that
 * open the modal pages. A header offers a create link and a "Run Now" postback. Run Now asks the
 * service, through its messenger, to run the retention dispatcher, then redirects back to this
 * page.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.RetentionPolicies;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Retention
{
    /// <summary>
    /// The retention policies the service runs to purge old releases, builds, logs and artifacts: they are
    /// created, changed and deleted here, and the service is asked to run its retention dispatcher now.
    /// </summary>
    [PageTitle("Retention Policies")]
    [CanonicalUrl("/administration/retention-policies")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
    internal sealed class RetentionPoliciesOverviewPage : BuildMasterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<RetentionPoliciesOverviewPage>();

        protected override async Task CreateChildControlsAsync()
        {
            // Count is used below to decide whether to add the empty-table row.
            var policies = await DB.RetentionPolicies_GetRetentionPoliciesAsync(null);

            // The Purges column shows the raw purge type code, not its label. Keep shows "(all)"
            // when no retention size is set. Each row's actions open the edit and delete modals
            // for that policy id.
            var table = new StyledTable(
                new StyledTableHeaderRow("Name", "Purges", "Environment", "Keep", "Active", ""),
                policies.OrderBy(p => p.GetFriendlyName()).Select(p => new StyledTableRow(
                    p.GetFriendlyName(),
                    p.PurgeType_Code,
                    p.PurgeIn_Environment_Name ?? "(any)",
                    p.Retention_Size?.ToString() ?? "(all)",
                    p.Active_Indicator ? "Yes" : "No",
                    new ActionButtonContainer(
                        new ModalHyperLink(CreateOrEditRetentionPolicyPage.BuildUrl(p.RetentionPolicy_Id), "edit"),
                        " | ",
                        new ModalHyperLink(DeleteRetentionPolicyPage.BuildUrl(p.RetentionPolicy_Id), "delete")
                    )
                ))
            );

            // Spans all six header columns so the message fills the row.
            if (policies.Count == 0)
                table.Rows.Add(new StyledTableRow(new StyledTableCell("There are no retention policies.") { ColumnSpan = 6 }));

            this.MainContent.Add(
                new SimpleAdministrationBanner("Retention Policies"),
                new ContentContainer(
                    InfoBox.Info(new P("Active policies run on the service's schedule; a policy waits 30 minutes after it is created or changed before the service runs it.")),
                    new TitledContainer(
                        new TitledContainerHeading("Retention Policies",
                            new A(CreateOrEditRetentionPolicyPage.BuildUrl(null), "Create Retention Policy").ToModalLink(true),
                            new PostBackButtonLink("Run Now", () =>
                            {
                                // Requests the run by executer name only and does not wait for the
                                // purge to finish.
                                BuildMasterServiceMessenger.RunExecuter("Retention Policy Dispatcher");
                                // Redirecting to this page's own URL ends the postback, so a
                                // browser refresh reloads the list instead of posting "Run Now"
                                // again.
                                this.Context.Response.Redirect(BuildUrl());
                            }) { Class = "" }
                        ),
                        table
                    )
                )
            );
        }
    }
}
