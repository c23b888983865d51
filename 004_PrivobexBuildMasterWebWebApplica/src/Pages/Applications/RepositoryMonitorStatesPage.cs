/*
 * Shows, in a modal, the branches a repository monitor has recorded and the commit stored for
 * each. RepositoryMonitorStatesPage loads the monitor data once through a Lazy shared by privilege
 * validation and rendering. It checks privileges scoped to the monitor's application or
 * application group, then hands the data to BranchSummary. BranchSummary puts master/default
 * branches first, shows up to an optional limit, and adds a "view all" link back to this page when
 * more branches exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Privobex.BuildMaster.Data;
using Privobex.Extensibility.RepositoryMonitors;
using Privobex.Serialization;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
using RepositoryMonitors_GetRepositoryMonitor = Privobex.BuildMaster.Data.DB.Outputs.RepositoryMonitors_GetRepositoryMonitor;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications
{
    [ModalPage(MinimumWidth = 650, MinimumHeight = 400)]
    [CanonicalUrl("/repository-monitors/states")]
    internal sealed class RepositoryMonitorStatesPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Lazy so the database read happens once, whether ValidatePrivileges or
        /// CreateChildControls asks first, and both see the same result.
        /// </summary>
        private readonly Lazy<RepositoryMonitors_GetRepositoryMonitor> getMonitor;

        public RepositoryMonitorStatesPage()
        {
            // RepositoryMonitorId is read when Value is first requested, not here, so the
            // query-string argument must be bound by then.
            this.getMonitor = new Lazy<RepositoryMonitors_GetRepositoryMonitor>(() => DB.RepositoryMonitors_GetRepositoryMonitor(this.RepositoryMonitorId));
        }

        public static string BuildUrl(int repositoryMonitorId)
        {
            return BuildUrlBase<RepositoryMonitorStatesPage>(Arg(nameof(RepositoryMonitorId), repositoryMonitorId));
        }

        [QueryStringArgument]
        public int RepositoryMonitorId { get; set; }

        protected override void CreateChildControls()
        {
            var table = new StyledTable(new StyledTableHeaderRow("Branch", "Commit"));

            var monitorData = this.getMonitor.Value;
            var monitor = monitorData.RepositoryMonitors_Extended.FirstOrDefault();
            // If no monitor row comes back, the modal closes instead of rendering an empty page.
            if (monitor == null)
            {
                this.CloseModalWindow();
                return;
            }

            this.Title = monitor.RepositoryMonitor_Name + " Repository Monitor Branches";

            // A null branch count shows every branch and never adds the "view all" link.
            this.MainContent.Add(
                new BranchSummary(monitorData.RepositoryMonitors_Extended.First(), monitorData.RepositoryMonitorStates, null) { ShowHeader = true },
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
            var monitorData = this.getMonitor.Value;
            // The null-conditionals let a missing monitor fall through with both ids null.
            var monitor = monitorData?.RepositoryMonitors_Extended?.FirstOrDefault();

            int? applicationId = monitor?.Application_Id;
            int? groupId = monitor?.ApplicationGroup_Id;

            // With neither an application nor a group, only the unscoped privilege is required.
            if (!applicationId.HasValue && !groupId.HasValue)
            {
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Monitors_ViewMonitors);
                return;
            }

            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Monitors_ViewMonitors, groupId, applicationId);
        }
    }

    internal sealed class BranchSummary : SimplePageControl
    {
        /// <summary>
        /// Matches only the exact names "master" or "default", in any letter case.
        /// </summary>
        private static readonly Regex defaultBranchRegex = new Regex("^(master|default)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private readonly int branchCount;
        private readonly RepositoryMonitors_Extended m;
        private readonly RepositoryMonitorStates[] states;

        public BranchSummary(RepositoryMonitors_Extended m, IList<RepositoryMonitorStates> states, int? branchCount)
        {
            // Null becomes int.MaxValue so neither the Take in InitializeAsync nor the "view all"
            // comparison limits anything.
            this.branchCount = branchCount ?? int.MaxValue;
            this.m = m;

            // Keeps one state beyond the limit so InitializeAsync can tell that more exist.
            // Example: with a limit of 5 and 8 states, 6 are kept, 5 are shown, and the link is
            // added.
            this.states = states
                .OrderBy(s => defaultBranchRegex.IsMatch(s.Branch_Name) ? 0 : 1)
                .ThenBy(s => s.Branch_Name)
                .Take(branchCount.HasValue ? branchCount.Value + 1 : int.MaxValue)
                .ToArray();
        }

        public bool ShowHeader { get; set; } = false;

        protected override async Task InitializeAsync()
        {
            await base.InitializeAsync();

            // An empty state list renders a note instead of an empty table.
            if (this.states.Length == 0)
            {
                this.Controls.Add(new I("no branches recorded"));
                return;
            }

            var table = new StyledTable();
            if (this.ShowHeader)
                table.Rows.Add(new StyledTableHeaderRow("Branch", "Commit"));

            foreach (var state in this.states.Take(this.branchCount))
            {
                // Each branch's commit is rebuilt from its persisted XML to get a readable
                // description.
                var commit = Persistence.DeserializeFromPersistedObjectXml<RepositoryCommit>(state.RepositoryState_Configuration, true);
                table.Rows.Add(new StyledTableRow(state.Branch_Name, commit.GetFriendlyDescription()));
            }

            // True only when the extra state kept by the constructor exists, meaning some branches
            // were left out.
            if (this.states.Length > this.branchCount)
                table.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell(
                            new SecuredModalHyperLink
                            {
                                InnerText = "view all",
                                Href = RepositoryMonitorStatesPage.BuildUrl(m.RepositoryMonitor_Id)
                            }
                        )
                        {
                            // Spans both the Branch and Commit columns so the link sits
                            // right-aligned under the whole table.
                            ColumnSpan = 2,
                            Style = "text-align:right;"
                        }
                    )
                );

            this.Controls.Add(table);
        }
    }
}
