using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.ResourceMonitors;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.AutomaticBuildTriggers
{
    /// <summary>
    /// The automatic build triggers: repository monitors (with their branches, a link that runs the monitor now
    /// through the given AJAX method, and delete) and webhooks, of one application when <see cref="ApplicationId"/>
    /// is set, else of every application and the system.
    /// </summary>
    internal sealed class AutomaticBuildTriggerTable : SimplePageControl
    {
        private readonly Action<int> refreshRepositoryMonitor;

        public AutomaticBuildTriggerTable(Action<int> refreshRepositoryMonitor) => this.refreshRepositoryMonitor = refreshRepositoryMonitor;

        public ApplicationId? ApplicationId { get; set; }
        /// <summary>Leaves out the column that tells the application (or "global") a trigger belongs to.</summary>
        public bool HideScope { get; set; }
        public bool IncludeInactive { get; set; }

        protected override async Task InitializeAsync()
        {
            var applicationId = (int?)this.ApplicationId;
            var monitors = (await DB.RepositoryMonitors_GetRepositoryMonitorsAsync(this.IncludeInactive))
                .Where(m => applicationId == null || m.Application_Id == applicationId)
                .OrderBy(m => m.RepositoryMonitor_Name, StringComparer.OrdinalIgnoreCase);
            var webhooks = DB.Webhooks_GetWebhooks(this.IncludeInactive)
                .Where(w => applicationId == null || w.Application_Id == applicationId)
                .OrderBy(w => w.Webhook_Name, StringComparer.OrdinalIgnoreCase);

            var table = new AhTable(new AhTableHeaderRow(this.Row("Name", "Type", "Application", "Last Run", "")), []) { EmptyRowMessage = "There are no automatic build triggers." };

            foreach (var m in monitors)
            {
                table.AddRow(this.Row(
                    new A(EditRepositoryMonitorPage.BuildUrl(m.RepositoryMonitor_Id), m.RepositoryMonitor_Name).ToModalLink(true),
                    new A(RepositoryMonitorStatesPage.BuildUrl(m.RepositoryMonitor_Id), "Repository monitor").ToModalLink(),
                    m.Application_Name ?? "global",
                    m.LastRun_Date is DateTime lastRun ? WUtil.FormatUtcDateTime(lastRun, DateTimeFormat.Composed) : "never",
                    new Span(
                        new ActionHyperLink(ActionHandlerDirective.Create(this.refreshRepositoryMonitor, m.RepositoryMonitor_Id), "run now"),
                        " ",
                        new SmallDeleteButton { Href = DeleteRepositoryMonitorPage.BuildUrl(m.RepositoryMonitor_Id) }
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
