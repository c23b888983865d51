/*
 * Modal admin form that changes the status of one execution. CreateChildControls loads the
 * execution named by the ExecutionId query argument and shows its application, start date and
 * current status. It then offers every other status in a dropdown. Clicking Set Status writes the
 * selected value through DB.AdminEdit_UpdateExecutionStatus and closes the modal.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Executions;

[CanonicalUrl("/executions/edit-status")]
[ModalPage(Width = 650, Height = 500)]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
internal sealed class EditExecutionStatusPage : BuildMasterSimplePage
{
    [QueryStringArgument]
    public int ExecutionId { get; set; }

    public static string BuildUrl(int executionId) => BuildUrlBase<EditExecutionStatusPage>(Arg(nameof(ExecutionId), executionId));

    protected override void CreateChildControls()
    {
        var exec = DB.Executions_GetExecution(this.ExecutionId);

        this.Title = "Edit Execution Status";

        var tbl = new StyledTable(
            new StyledTableRow("Application:", exec.Application_Name),
            new StyledTableRow("Start date:", WUtil.FormatUtcDateTime(exec.Start_Date)),
            new StyledTableRow("Current status:", ExecutionStatus.GetName(exec.ExecutionStatus_Code)));

        // The current status is left out, so every choice differs from the status loaded when the
        // controls were built.
        var ddlStatus = new SelectList(
            from v in ExecutionStatus.GetValues()
            where v != exec.ExecutionStatus_Code
            select new SelectListItem(ExecutionStatus.GetName(v), v));

        var btnClose = new CloseModalButtonLink();

        var btnSetStatus = new PostBackButtonLink { InnerText = "Set Status" };
        // The handler uses ExecutionId and the dropdown's selected value at click time; the modal
        // closes right after the update, with no confirmation step.
        btnSetStatus.Click += delegate
        {
            DB.AdminEdit_UpdateExecutionStatus(this.ExecutionId, ddlStatus.SelectedValue);
            CloseModalWindow();
        };

        this.MainContent.Add(
            new TitledContainer("Execution Details", tbl),
            new SlimFormField("New status:", ddlStatus),
            new ActionButtonContainer(btnSetStatus, btnClose)
        );
    }
}
