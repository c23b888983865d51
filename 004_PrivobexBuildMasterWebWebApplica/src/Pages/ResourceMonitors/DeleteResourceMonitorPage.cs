/*
 * A confirmation modal for deleting a resource monitor. The monitor model is loaded only to pick
 * the privilege check and the display name. The Delete post-back removes the row by ID and closes
 * the modal with a true result.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.ResourceMonitors;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ResourceMonitors;

[CanonicalUrl("/administration/resource-monitors/delete")]
[ModalPage(MinimumHeight = 300)]
internal sealed class DeleteResourceMonitorPage : BuildMasterSimplePage, IPrivilegesValidator
{
    [Privobex.Web.HttpArgs.QueryStringArgument]
    public int ResourceMonitorId { get; set; }

    public static string BuildUrl(int resourceMonitorId)
        => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<DeleteResourceMonitorPage>(Arg(nameof(ResourceMonitorId), resourceMonitorId));

    protected override void CreateChildControls()
    {
        ResourceMonitorModel? model = null;
        try
        {
            // Any failure while loading is swallowed, which leaves model null. A missing or
            // unreadable monitor can still be deleted, but it then falls under the stricter admin
            // privilege check below.
            model = ResourceMonitorModel.Create(this.ResourceMonitorId);
        }
        catch { }

        // A monitor with no application, or one that could not be loaded, needs
        // Admin_ConfigureBuildMaster. Otherwise, managing monitors in that monitor's application
        // is enough.
        if (model == null || model.MonitorInfo?.Application_Id == null)
        {
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Admin_ConfigureBuildMaster);
        }
        else
        {
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Monitors_ManageMonitors, applicationId: model.MonitorInfo.Application_Id);
        }

        // Without a model, the title falls back to the raw ID, for example "Delete (ID=42)".
        this.Title = "Delete " + (model?.MonitorTypeDisplayName ?? $"(ID={this.ResourceMonitorId})");

        this.MainContent.Add(
            InfoBox.Warning(
                new P("Are you sure you want to delete this " + (model?.MonitorTypeDisplayName ?? "resource monitor") + "?")
            ),
            new ActionButtonContainer(
                new PostBackButtonLink("Delete", this.Delete),
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Intentionally empty: the privilege checks are made in CreateChildControls, because they
    /// depend on the loaded monitor.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
    }

    private void Delete()
    {
        // The delete uses the query-string ID directly, whether or not the model was loaded.
        DB.ResourceMonitors_DeleteResourceMonitor(this.ResourceMonitorId);

        this.CloseModalWindow(true);
    }
}
