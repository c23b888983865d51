/*
 * Renders a notification bar on a page and builds its messages from configuration, service status,
 * licensing, extension state and an alerts XML document fetched from the database. WriteHtml
 * writes an empty wrapper div. Unless anonymous live notifications are disabled for an anonymous
 * visitor, it also writes a jQuery script that loads the GetNotifications endpoint into that
 * wrapper and reschedules itself 10 seconds after each load. GetNotifications repeats the
 * anonymous check on the server, gets the list from GetNotificationAsync and writes it inside a
 * div with ID "notifications". The script's load selector pulls out just that div.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Licensing;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Users;
using Privobex.Extensibility.UserDirectories;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    /// <summary>
    /// Holds no instance state: every value comes from static configuration, the current web user
    /// context and the database on each call.
    /// </summary>
    public sealed class NotificationBar : ISimpleControl
    {
        public void WriteHtml(SlimHtmlTextWriter writer)
        {
            // The wrapper is written in every case; the script targets it by id, and each load
            // replaces its contents.
            writer.Write("<div id=\"notification-bar-wrapper\"></div>");

            // Mirrors the 403 condition in GetNotifications, so the polling script is emitted only
            // when the endpoint would answer it.
            if (!WebUserContext.IsAnonymous || !BuildMasterConfig.Web.DisableAnonymousLiveNotifications)
            {
                writer.Write("<script type=\"text/javascript\">$(function(){");
                writer.Write("var fn = function(){");
                // The " #notifications" suffix is jQuery load's fragment selector: only the
                // element with that ID in the response is inserted. It must match the Div ID set
                // in GetNotifications, and an empty response leaves the wrapper empty.
                var url = Ajax.GetUrl((Func<AhHttpContext, Task>)GetNotifications) + " #notifications";
                // After each load this clears the fixed height, caches the new natural height in
                // sessionStorage and schedules the next poll. Chaining setTimeout from the
                // completion callback means a new request starts only after the previous one
                // finishes.
                var continuation = "function(){ $(this).css({height: ''}); window.sessionStorage && (sessionStorage.notificationBarHeight = $(this).height()); setTimeout(fn, 10000);}";
                writer.Write($"$('#notification-bar-wrapper').load('{url}', [], {continuation});");
                // The first fetch waits for browser idle time where requestIdleCallback exists,
                // otherwise it runs at once.
                writer.Write("}; window.requestIdleCallback ? requestIdleCallback(fn) : fn();");
                // Runs before the first load returns, reserving the bar's last known height so
                // content below does not shift when notifications appear.
                writer.Write("window.sessionStorage && sessionStorage.notificationBarHeight && $('#notification-bar-wrapper').css({height: sessionStorage.notificationBarHeight + 'px'});");
                writer.Write("});</script>");
            }
        }

        [AjaxMethod, ForceManualTaskValidation, LicenseNotRequired]
        private static async Task GetNotifications(AhHttpContext context)
        {
            // Repeated on the server because the endpoint can be requested without the script.
            if (WebUserContext.IsAnonymous && BuildMasterConfig.Web.DisableAnonymousLiveNotifications)
            {
                context.Response.StatusCode = 403;
                context.Response.OutputStream.Write("Live notifications are disabled for anonymous users."u8);
                return;
            }

            // Returns null only when no web user context is available; nothing is written then and
            // the response body stays empty.
            var notification = await GetNotificationAsync();
            if (notification != null)
            {
                ISimpleControl div = new Div(notification) { ID = "notifications" };
                div.WriteHtml(new SlimHtmlTextWriter(context.Response.Output));
            }
        }

        private static async Task<IEnumerable<Notification>?> GetNotificationAsync()
        {
            var notifications = new List<Notification>();

            if (!WebUserContext.IsAvailable)
                return null;

            // Both tasks start before the synchronous checks and are awaited later, so the alerts
            // query and extension initialization overlap with the banner, license and
            // service-status work.
            var alertsCheck = GetAlertsAsync();
            var extInit = ExtensionsManager.WaitForInitializationAsync();

            if (!string.IsNullOrWhiteSpace(BuildMasterConfig.Web.AdminBannerMessage))
            {
                // The banner shows when no expiry is set or the expiry is still in the future,
                // compared in UTC.
                if (BuildMasterConfig.Web.AdminBannerExpiry == null || BuildMasterConfig.Web.AdminBannerExpiry > DateTime.UtcNow)
                {
                    notifications.Add(new Notification(NotificationType.warning, BuildMasterConfig.Web.AdminBannerMessage));
                }
            }

            if (BuildMasterConfig.Service.ShutdownPreparationEnabled)
            {
                notifications.Add(new Notification(NotificationType.error, new A(PrepareForShutdownPage.BuildUrl(), "BuildMaster is Preparing for Shutdown").ToModalLink()));
            }

            if (WUtil.SystemHealth.LicenseError)
            {
                notifications.Add(new Notification(NotificationType.error, InfoBlock.Error(new A(LicensingOverviewPage.BuildUrl(), "Severe Error: There is a problem with a license key."))));
            }

            var user = WebUserContext.UserInfo;
            var service = await BuildMasterServiceMessenger.GetStatusAsync();

            var alerts = await alertsCheck;
            // The nullable cast gives null for a missing attribute, so the stopped-service error
            // is suppressed only when IgnoreServiceWarning is explicitly true.
            if ((bool?)alerts.Attribute("IgnoreServiceWarning") != true && service.Status == ExtendedServiceStatus.Stopped)
            {
                notifications.Add(new Notification(NotificationType.error, InfoBlock.Error(new A(ServiceMonitorPage.BuildUrl(), "Severe Error: The BuildMaster Service is not running."))));
            }

            // The extension list is read only after initialization has completed.
            await extInit;

            var exts = ExtensionsManager.GetExtensions();
            // With no extensions loaded at all, the check below also matches, so both messages are
            // added.
            if (!exts.Any() || exts.All(e => !e.LoadResult.Loaded))
            {
                notifications.Add(new Notification(NotificationType.error, InfoBlock.Error(new A(ExtensionsOverviewPage.BuildUrl(), "Severe Error: Extensions could not be loaded."))));
            }

            if (exts.Any(e => !e.LoadResult.Loaded))
            {
                notifications.Add(new Notification(NotificationType.error, InfoBlock.Error(new A(ExtensionsOverviewPage.BuildUrl(), "Severe Error: At least one extension is deprecated and must be updated."))));
            }

            var coreExtension = exts.FirstOrDefault(e => e.Name == "PrivobexCore");
            // A missing extension and one that failed to load produce the same warning.
            if (coreExtension == null || !coreExtension.LoadResult.Loaded)
            {
                notifications.Add(new Notification(NotificationType.warning, InfoBlock.Warning(new A(ExtensionsOverviewPage.BuildUrl(), "Warning: The Privobex Core extension is not loaded; most BuildMaster functionality will be missing."))));
            }

            var scriptingExtension = exts.FirstOrDefault(e => e.Name == "Scripting");
            if (scriptingExtension == null || !scriptingExtension.LoadResult.Loaded)
            {
                notifications.Add(new Notification(NotificationType.warning, InfoBlock.Warning(new A(ExtensionsOverviewPage.BuildUrl(), "Warning: The Scripting extension is not loaded; most BuildMaster functionality (Operations, Functions) will be missing."))));
            }

            if ((bool?)alerts.Attribute("ExtUpdateReminder") == true)
            {
                // Update reminders are shown only to users allowed to configure the system.
                if (WebUserContext.CanPerformTask(BuildMasterSecuredTask.Admin_ConfigureBuildMaster))
                {
                    notifications.Add(new Notification(NotificationType.update, InfoBlock.Success(new A(ExtensionsOverviewPage.BuildUrl(), "There are extension updates available for download.")) ));
                }
            }

            // Holds the key's expiry date or null. The branches are exclusive: expired first, then
            // trial, then any key expiring within 45 days.
            var license = LicensingInformation.Current?.LicenseKey?.ExpiresDate;
            if (license != null && license <= DateTime.Now)
            {
                notifications.Add(new Notification(NotificationType.error, new A("Error: Your license key has expired.") { Href = LicensingOverviewPage.BuildUrl() }));
            }
            else if (LicensingInformation.Current?.LicenseKey?.LicenseType == BuildMasterLicenseType.Trial)
            {
                var days = (int)license!.Value.Subtract(DateTime.Now).TotalDays;
                notifications.Add(new Notification(NotificationType.warning, new A($"Warning: Your BuildMaster Trial license will expire in {days} day(s).") { Href = LicensingOverviewPage.BuildUrl() }));
            }
            else if (license != null && license.Value.Subtract(DateTime.Now).TotalDays <= 45)
            {
                // The cast truncates toward zero, so an expiry 10.9 days away shows "10 day(s)".
                var days = (int)license.Value.Subtract(DateTime.Now).TotalDays;
                notifications.Add(new Notification(NotificationType.warning, new A($"Warning: Your BuildMaster license will expire in {days} day(s).") { Href = LicensingOverviewPage.BuildUrl() }));
            }

            if ((bool?)alerts.Attribute("ErrorsInLog") == true)
            {
                notifications.Add(new Notification(NotificationType.error, InfoBlock.Error(new A(Privobex.BuildMaster.WebApplication.Pages.Administration.ErrorLogs.DiagnosticCenterPage.BuildUrl(), "Errors were reported in the error log."))));
            }

            // An unparsable count becomes 0, and the total is clamped to at least 1 so the
            // division cannot be by zero. For example, 3 of 5 servers gives 0.6 and adds the
            // error, while 2 of 4 gives exactly 0.5 and does not. The ! means a missing attribute
            // throws.
            var values = AH.ParseInt(alerts.Attribute("ServersInErrorStatus")!.Value) ?? 0;
            var total = Math.Max(AH.ParseInt(alerts.Attribute("TotalServers")!.Value) ?? 0, 1);
            if (((decimal)values) / total > .5m)
            {
                notifications.Add(new Notification(NotificationType.error, InfoBlock.Error(new A(ServiceMonitorPage.BuildUrl(), "More than half of the servers are in an error state, consider restarting the BuildMaster service."))));
            }

            // Each assignee name resolves to a user first, then to a group. A user principal
            // matches only if it equals the current user. The group membership test runs only when
            // the principal is not a user, because Equals returns false rather than null for a
            // different user. The query is deferred until Any below, which stops at the first
            // match.
            var manualActionAssignees =
                from a in alerts.Descendants("ManualAction")
                let array = (string?)a.Attribute("AssignedTo_Principal_Name")
                let principal = WebSecurity.GetUser(array) ?? (IUserDirectoryPrincipal)WebSecurity.GetGroup(array)
                where ((IEquatable<IUserDirectoryUser>?)(principal as IUserDirectoryUser))?.Equals(WebUserContext.UserInfo) ?? (principal is IUserDirectoryGroup @group && WebUserContext.UserInfo.IsMemberOfGroup(@group.Name))
                select principal;

            if (manualActionAssignees.Any())
            {
                notifications.Add(new Notification(NotificationType.task, InfoBlock.Pending(new A(OpenTasksPage.BuildUrl(), "A manual task requires your attention."))));
            }

            // Projects each Execution element and keeps only those whose application the current
            // user may deploy to; the int casts throw if an id attribute is missing.
            var runningExecutions =
                from e in alerts.Descendants("Execution")
                select new
                {
                    ExecutionId = (int)e.Attribute("ExecutionId")!,
                    ApplicationId = (int)e.Attribute("ApplicationId")!,
                    ApplicationName = (string?)e.Attribute("ApplicationName"),
                    ReleaseName = e.Attribute("ReleaseName")?.Value,
                    PipelineStageName = (string?)e.Attribute("PipelineStageName")
                } into e
                where WebUserContext.CanPerformTask(BuildMasterSecuredTask.Builds_DeployBuild, null, e.ApplicationId)
                select e;

            // Materialized once so the count, indexing and link building below do not re-run the
            // permission checks.
            var rexecs = runningExecutions.ToList();
            if (rexecs.Count > 0)
            {
                ISimpleControl execControl;
                // A single execution gets a descriptive link, two or three get one link each, and
                // four or more collapse to a count linking to the overview page.
                if (rexecs.Count == 1)
                {
                    var first = rexecs[0];
                    execControl = new A(ExecutionInProgressPage.BuildUrl(first.ExecutionId), $"Deploying {first.ApplicationName} {first.ReleaseName} to {first.PipelineStageName}...");
                }
                else if (rexecs.Count <= 3)
                {
                    var links = from e in rexecs
                                select new { e, message = $"{e.ApplicationName} {e.ReleaseName} to {e.PipelineStageName}..." } into a
                                select new { a, href = ExecutionInProgressPage.BuildUrl(a.e.ExecutionId) } into a
                                select new A(a.href, a.a.message);

                    // Combines the links into one control with "; " literals between them.
                    execControl = new SimplePageControl(links.Interleave(() => new LiteralHtml("; ")));
                }
                else
                {
                    execControl = new A(BuildMasterOverviewPage.BuildUrl(), $"{rexecs.Count} executions in progress...");
                }

                notifications.Add(new Notification(NotificationType.execution, InfoBlock.Executing(execControl)));
            }

            return notifications;
        }

        private static async Task<XElement> GetAlertsAsync()
        {
            // The database returns XML text; the root element carries the flag and count
            // attributes, and its descendants carry the ManualAction and Execution entries read
            // above.
            var alertsData = await DB.BuildMaster_GetAlertsAsync();
            return XDocument.Parse(alertsData).Root!;
        }

        /// <summary>
        /// Member names stay lowercase because Notification writes the value into the CSS class
        /// attribute, e.g. "notification-bar error".
        /// </summary>
        private enum NotificationType
        {
            error,
            warning,
            update,
            status,
            task,
            execution
        }

        /// <summary>
        /// The content div gets the "content" class from either constructor and is wrapped in an
        /// outer container div whose class includes the notification type.
        /// </summary>
        private sealed class Notification : Div
        {
            public Notification(NotificationType type, object content) : base(content)
            {
                this.Type = type;
                this.Classes.Add("content");
            }
            public Notification(NotificationType type, params object[] content) : base(content)
            {
                this.Type = type;
                this.Classes.Add("content");
            }

            public NotificationType Type { get; set; }

            protected override void WriteHtml(SlimHtmlTextWriter writer)
            {
                writer.WriteLine($"<div class=\"content-container notification-bar {this.Type}\">");
                base.WriteHtml(writer);
                writer.WriteLine("</div>");
            }
        }
    }
}
