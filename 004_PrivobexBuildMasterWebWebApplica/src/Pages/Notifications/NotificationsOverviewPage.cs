/*
 * Lists notifications in a table for administrators, filtered by how many rows to show and whether
 * read ones are hidden. The two selects in the banner are registered with a SimpleFilter under the
 * same names as the Count and HideRead query arguments. Each row opens ViewNotificationPage in a
 * modal and has Ajax links that toggle the read flag or delete the notification, then refresh the
 * table. A postback link marks every unread notification as read and redirects to the default URL.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Controls;
using Privobex.ExecutionEngine;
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

/// <summary>
/// Needs Admin_ConfigureBuildMaster. With no query arguments, the page lists up to 50 notifications, read ones
/// included.
/// </summary>
[CanonicalUrl("/notifications")]
[PageTitle("ProGet Notifications")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
internal sealed class NotificationsOverviewPage : BuildMasterSimplePage
{
    [QueryStringArgument(IsOptional = true)]
    public int? Count { get; set; } = 50;
    [QueryStringArgument(IsOptional = true)]
    public bool? HideRead { get; set; }

    /// <summary>
    /// A null argument stands for the defaults: 50 rows, read items shown.
    /// </summary>
    public static string BuildUrl(int? count = null, bool? hideRead = null)
    {
        return Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<NotificationsOverviewPage>(
            Arg("Count", count),
            Arg("HideRead", hideRead)
        );
    }

    protected override void CreateChildControls()
    {
        var selCount = new Select(new Option("25"), new Option("50"), new Option("100"), new Option("1000")) { SelectedValue = (Count ?? 50).ToString() };
        // Both null and false map to "false", the "show" option.
        var selHideRead = new Select(new Option("show", "false"), new Option("hide", "true")) { SelectedValue = this.HideRead == true ? "true" : "false" };
        // The second argument is unreadOnly: only HideRead hides the read items, so a null
        // HideRead lists everything.
        var selectedNotifs = DB.Notifications_GetNotifications(Count ?? 50, this.HideRead == true);

        var tbl = new AhTable(new AhTableHeaderRow("Notification", "Time", string.Empty));
        foreach (var n in selectedNotifs)
        {
            // The subject is cut to 100 characters; the "unread" class is added only when
            // Read_Indicator is exactly false.
            tbl.AddRow(
                new AhTableCell(new A(ViewNotificationPage.BuildUrl(n.Notification_Id), n.Subject_Text.Truncate(100)).ToModalLink(tbl)) { Classes = { n.Read_Indicator == false ? "unread" : string.Empty } },
                WUtil.FormatUtcDateTime(n.Created_Date, DateTimeFormat.DateAndTime),
                new AhTableCell(
                    n.Read_Indicator != true
                        ? new ActionHyperLink(ActionHandlerDirective.Create(SetReadIndicator, n.Notification_Id, true), "mark read") { UpdateOnClose = tbl }
                        : new ActionHyperLink(ActionHandlerDirective.Create(SetReadIndicator, n.Notification_Id, false), "mark unread") { UpdateOnClose = tbl },
                    " | ",
                    new ActionHyperLink(ActionHandlerDirective.Create(DeleteNotification, n.Notification_Id), "delete") { UpdateOnClose = tbl }
                )
            );
        }
        // An empty result still shows one row across all three columns instead of a table with
        // only a header.
        if (selectedNotifs.Count == 0)
            tbl.AddRow(new AhTableCell("No notifications to display.") { ColumnSpan = 3 });

        this.HeadContent.Add(
            new SimpleFilter(tbl)
            {
                { "Count", selCount },
                { "HideRead", selHideRead }
            }
        );

        this.MainContent.Add(
            new Banner(
                new BannerSection(new H1(this.Title)),
                new BannerSection("Count:", selCount),
                new BannerSection("Read items:", selHideRead)
            ),
            new ContentContainer(
                new ActionButtonContainer(new PostBackHyperLink("mark all as read", () => {
                    using (var db = new DB.Context())
                    {
                        // This query passes null as the count instead of the page's Count, with
                        // unread-only set, and ToList reads all the ids before any row is updated.
                        var ids = db.Notifications_GetNotifications(null, true).Select(n => n.Notification_Id).ToList();
                        foreach (var id in ids)
                            db.Notifications_SetReadIndicator(id, true);
                        // Redirecting to BuildUrl() with no arguments drops the current filters
                        // and reloads with the defaults.
                        this.Context.Response.Redirect(BuildUrl());
                    }

                }) { Visible = selectedNotifs.Any(n => n.Read_Indicator != true) }),
                tbl
            )
        );
    }

    /// <summary>
    /// Static Ajax endpoints run through ActionHandlerDirective; each link's UpdateOnClose
    /// refreshes the table after the call.
    /// </summary>
    [AjaxMethod]
    private static void SetReadIndicator(int notificationId, bool read)
    {
        DB.Notifications_SetReadIndicator(notificationId, read);
    }

    [AjaxMethod]
    private static void DeleteNotification(int notificationId)
    {
        DB.Notifications_DeleteNotification(notificationId);
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new Privobex.Web.ClientResources.StylesheetResource("~/pages/notifications/notificationsoverviewpage.cs.css"));
    }
}
