using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.ResourceMonitors;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.ResourceMonitors;
using Privobex.Data;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.AutomaticBuildTriggers
{
    /// <summary>
    /// The automatic build triggers: resource monitors and scheduled jobs (with their states, a link that runs a
    /// resource monitor now through the given AJAX method, and delete) and webhooks, of one application when
    /// <see cref="ApplicationId"/> is set, else of every application and the system.
    /// </summary>
    internal sealed class AutomaticBuildTriggerTable : SimplePageControl
    {
        private readonly Action<int> refreshResourceMonitor;

        public AutomaticBuildTriggerTable(Action<int> refreshResourceMonitor) => this.refreshResourceMonitor = refreshResourceMonitor;

        public ApplicationId? ApplicationId { get; set; }
        /// <summary>Leaves out the column that tells the application (or "global") a trigger belongs to.</summary>
        public bool HideScope { get; set; }
        public bool IncludeInactive { get; set; }

        protected override async Task InitializeAsync()
        {
            var applicationId = (int?)this.ApplicationId;
            var (monitors, states) = DB.ResourceMonitors_GetResourceMonitors(applicationId);
            var stateLookup = states.ToLookup(s => s.ResourceMonitor_Id);
            var webhooks = DB.Webhooks_GetWebhooks(this.IncludeInactive)
                .Where(w => applicationId == null || w.Application_Id == applicationId)
                .OrderBy(w => w.Webhook_Name, StringComparer.OrdinalIgnoreCase);

            var table = new AhTable(new AhTableHeaderRow(this.Row("Name", "Type", "Application", "Last Run", "")), []) { EmptyRowMessage = "There are no automatic build triggers." };

            foreach (var m in monitors.Where(m => this.IncludeInactive || m.Inactive_Indicator != YNIndicator.Yes))
            {
                // named by what it does, typed by what it watches; a scheduled job runs on its schedule, the others
                // run now with a pass of the service's resource monitor runner
                var model = ResourceMonitorModel.TryCreate(m, stateLookup[m.ResourceMonitor_Id], null);
                table.AddRow(this.Row(
                    new A(EditResourceMonitorPage.BuildUrl(m.ResourceMonitor_Id), model?.Trigger.GetDescription().ToString() ?? "(error loading)").ToModalLink(true),
                    new A(ListResourceMonitorStatesPage.BuildUrl(m.ResourceMonitor_Id), model?.Monitor.GetDescription() + (m.SecureResource_Name == null ? null : " (" + m.SecureResource_Name + ")")).ToModalLink(),
                    m.Application_Name ?? "global",
                    m.LastRun_Date is DateTime lastRun ? WUtil.FormatUtcDateTime(lastRun, DateTimeFormat.Composed) : "never",
                    new Span(
                        model?.Monitor is ScheduledJobMonitor ? null : new ActionHyperLink(ActionHandlerDirective.Create(this.refreshResourceMonitor, m.ResourceMonitor_Id), "run now"),
                        " ",
                        new SmallDeleteButton { Href = DeleteResourceMonitorPage.BuildUrl(m.ResourceMonitor_Id) }
                    )
                ));
            }

            foreach (var w in webhooks)
            {
                table.AddRow(this.Row(
                    new A(EditWebhookPage.BuildUrl(w.Webhook_Id), w.Webhook_Name).ToModalLink(true),
                    "Webhook",
                    w.Application_Name ?? "global",
                    "-",
                    new SmallDeleteButton { Href = DeleteWebhookPage.BuildUrl(w.Webhook_Id) }
                ));
            }

            this.Controls.Add(table);
            await base.InitializeAsync();
        }

        private object[] Row(object name, object type, object application, object lastRun, object actions)
            => this.HideScope ? [name, type, lastRun, actions] : [name, type, application, lastRun, actions];
    }
}
