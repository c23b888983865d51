/*
 * Lists every resource monitor returned for the optional ApplicationId argument as one table row,
 * alongside application and resource-type dropdowns. The single query returns both monitors and
 * their states. The states are indexed by monitor id and handed to ResourceMonitorModel.TryCreate
 * for each row, with a per-row LogBuilder catching load messages. A null model turns the row's
 * monitor cell into an error block. Edit, state and application links appear only where the user
 * may manage monitors globally or for that row's application.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.ResourceMonitors;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Extensibility.Git;
using Privobex.Extensibility.SecureResources;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ResourceMonitors
{
    [PageTitle("Resource monitors")]
    [CanonicalUrl("/resource-monitors")]
    internal sealed class ListResourceMonitorsPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [IdQueryStringArgument(IsOptional = true)]
        public ApplicationId? ApplicationId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Type { get; set; }

        public static string BuildUrl(ApplicationId? applicationId = null) => HttpArgumentProvider.BuildUrl<ListResourceMonitorsPage>(Arg("ApplicationId", applicationId));

        protected override void CreateChildControls()
        {
            // Checked once for the whole page; each row can still widen access with the
            // application-scoped check below.
            var manageMonitorFeatureAccess = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Monitors_ManageMonitors);

            var monitorInfos = DB.ResourceMonitors_GetResourceMonitors((int?)this.ApplicationId, null);

            // A lookup returns an empty sequence for an id that has no states, so indexing it
            // below works even for monitors that have recorded nothing.
            var monitorStates = monitorInfos.ResourceMonitorStates.ToLookup(s => s.ResourceMonitor_Id);

            var table = new AhTable(
                new AhTableHeaderRow("Application", "Resource", "Monitoring", "Action", "Last Run", ""),
                []
            );

            foreach (var monitorInfo in monitorInfos.ResourceMonitors_Extended)
            {
                // Global access short-circuits the per-application check. For example, a user
                // without global rights who holds them for one application gets links only on that
                // application's rows, and a monitor with no application passes a null id.
                var manageAppMonitorFeatureAccess = manageMonitorFeatureAccess || WebUserContext.CanPerformTask(BuildMasterSecuredTask.Monitors_ManageMonitors, applicationId: (int?)monitorInfo.Application_Id);

                // A fresh sink for each row keeps one monitor's load messages out of another row's
                // error text.
                var logBuilder = new LogBuilder();

                var monitor = ResourceMonitorModel.TryCreate(monitorInfo, monitorStates[monitorInfo.ResourceMonitor_Id], logBuilder);

                object applicationControl;
                if (monitorInfo.Application_Id == null)
                    applicationControl = new I("global");
                else if (manageAppMonitorFeatureAccess)
                    applicationControl = new ApplicationHyperlink((ApplicationId)monitorInfo.Application_Id, true);
                else
                    applicationControl = monitorInfo.Application_Name;

                object resourceControl;
                // Falls back to the stored resource name when the model failed to load or has no
                // resource; only a loaded resource is linked to its edit page.
                if (monitorInfo.SecureResource_Id == null)
                    resourceControl = new I("none");
                else if (monitor?.Resource != null)
                {
                    resourceControl = new LiteralHtml(monitor.Resource.GetDescription().ToHtml(), false);
                    if (manageAppMonitorFeatureAccess)
                        resourceControl = new A(resourceControl) { Href = EditSecureResourcePage.BuildUrl(monitor.ResourceInfo.SecureResource_Id) }.ToModalLink();
                }
                else
                    resourceControl = monitorInfo.SecureResource_Name;

                object monitorControl, triggerControl;
                // TryCreate returned null, so the captured log text becomes the error block's
                // title and the trigger is shown as unknown.
                if (monitor == null)
                {
                    monitorControl = new InfoBlock("Error Loading") { BlockType = InfoBlockType.Error, Title = logBuilder.ToString() };
                    triggerControl = new I("Unknown");
                }
                else
                {
                    monitorControl = new LiteralHtml(monitor.Monitor.GetDescription().ToHtml(), false);
                    if (manageAppMonitorFeatureAccess)
                        monitorControl = new A(monitorControl) { Href = EditResourceMonitorPage.BuildUrl(monitorInfo.ResourceMonitor_Id) }.ToModalLink();
                    triggerControl = new LiteralHtml(monitor.Trigger.GetDescription().ToHtml(), false);
                }

                // The date text is first wrapped in a link to the states page when the user has
                // access, and then in an InfoBlock. The block is a warning if the monitor never
                // ran, an error if the last run left an error message, and a success otherwise.
                object lastRunControl =
                    monitorInfo.LastRun_Date == null
                    ? "never run"
                    : WUtil.FormatUtcDateTime(monitorInfo.LastRun_Date);

                if (manageAppMonitorFeatureAccess)
                {
                    lastRunControl = new A(lastRunControl) { Href = ListResourceMonitorStatesPage.BuildUrl(monitorInfo.ResourceMonitor_Id) }.ToModalLink();
                }

                lastRunControl = new InfoBlock(lastRunControl)
                {
                    Solid = false,
                    BlockType = monitorInfo.LastRun_Date == null
                        ? InfoBlockType.Warning
                        : monitorInfo.LastRunErrorMessage_Text == null
                            ? InfoBlockType.Success
                            : InfoBlockType.Error
                };

                var deleteButton = new SmallDeleteButton
                {
                    Href = DeleteResourceMonitorPage.BuildUrl(monitorInfo.ResourceMonitor_Id),
                };

                table.AddRow(
                    new AhTableRow(
                        applicationControl,
                        resourceControl,
                        monitorControl,
                        triggerControl,
                        lastRunControl,
                        deleteButton
                    )
                    {
                        Style = (monitor?.MonitorInfo.Inactive_Indicator == YNIndicator.Yes ? "text-decoration: line-through;" : null),
                    }
                );
            }

            // Yields one option per distinct Application_Id among the listed monitors, labelled
            // with the application name of the first monitor in that group.
            var applicationSelect = new Select2(
                from g in monitorInfos.ResourceMonitors_Extended.GroupBy(m => m.Application_Id)
                let m = g.First()
                select new Option(m.Application_Name, m.Application_Id.ToString())
            );
            // Puts a blank option at the top, so the list starts with an empty choice.
            applicationSelect.Controls.Insert(0, new Option());

            // Deserializes each monitor's resource configuration and skips monitors that have no
            // resource or whose configuration fails to deserialize. The rest are grouped by
            // runtime type. Each option shows the type's DisplayName attribute, or the type name
            // when there is none, and uses the type name as its value.
            var resourceType = new Select((object)(
                    from m in monitorInfos.ResourceMonitors_Extended
                    let s = m.SecureResource_Id != null
                        && Persistence.TryDeserializeFromPersistedObjectXml(m.SecureResource_Configuration, out SecureResource resource, true)
                        ? resource : null
                    where s != null
                    let t = s.GetType()
                    group s by t into g
                    let t = g.First().GetType()
                    select new Option(t.GetCustomAttribute<System.ComponentModel.DisplayNameAttribute>()?.DisplayName ?? t.Name, t.Name)
                ));
            resourceType.Controls.Insert(0, new Option());

            var content = new TitledContainer(
                new TitledContainerHeading(
                    "Resource Monitors & Scheduled Jobs",
                    new A(EditScheduledJobPage.BuildUrl(null, null), "add job").ToModalLink(),
                    " | ",
                    new A(SelectResourceMonitorTypePage.BuildUrl(null), "add monitor").ToModalLink()
                ),
                table
            );

            // Only the application dropdown is registered with the filter, under the ApplicationId
            // key.
            var filter = new SimpleFilter(
                table
            );
            filter.Add("ApplicationId", applicationSelect);
            this.HeadContent.Add(filter);

            this.MainContent.Add(
                new SimpleAdministrationBanner(
                    Title,
                    new BannerSection("Application:", applicationSelect),
                    new BannerSection("Resource type:", resourceType)
                ),
                new ContentContainer(
                    content
                )
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }

        /// <summary>
        /// Gathers each logged message's text, one per line, so the messages from a failed
        /// TryCreate can be shown on that row.
        /// </summary>
        private sealed class LogBuilder : ILogSink
        {
            private readonly StringBuilder buffer = new StringBuilder();

            public void Log(IMessage message)
            {
                this.buffer.AppendLine(message.Message);
            }

            public override string ToString() => this.buffer.ToString();
        }
    }
}
