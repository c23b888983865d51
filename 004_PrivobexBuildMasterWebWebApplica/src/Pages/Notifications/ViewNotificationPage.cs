/*
 * Shows one notification in a modal and marks it read on viewing. The id comes from a required
 * query argument; an unknown id ends in a 404 before anything is written or shown. The subject is
 * shown as a heading and the body as Markdown.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Notifications;

[ModalPage]
[PageTitle("View Notification")]
[CanonicalUrl("/notifications/view")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
internal sealed class ViewNotificationPage : BuildMasterSimplePage
{
    [QueryStringArgument]
    public int NotificationId { get; set; }

    public static string BuildUrl(int notificationId)
    {
        return Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<ViewNotificationPage>(
            Arg("NotificationId", notificationId)
        );
    }

    protected override void CreateChildControls()
    {
        // The ?? throw makes a missing notification an HTTP 404 rather than a null reference
        // further down.
        var notif = DB.Notifications_GetNotification(this.NotificationId) ?? throw new HttpException(404, "Notification not found.");

        // A null flag also counts as unread, and the write is skipped when the notification is
        // already read.
        if (notif.Read_Indicator != true)
        {
            DB.Notifications_SetReadIndicator(notif.Notification_Id, true);
        }

        this.MainContent.Add(
            new H4(notif.Subject_Text),
            new MarkdownTextElement(notif.Body_Text),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}
