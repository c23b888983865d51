/*
 * Renders a table of recent executions, with Count, RunState, Status and Mode filters read from
 * the query string. BuildTable asks the database for up to Count executions, already filtered by
 * run state and status. It then drops rows whose mode differs from Mode and rows whose application
 * the user may not view. The mode, status and run state codes of each row are turned into labels
 * and coloured info blocks. CreateChildControls builds one select per filter, then builds the
 * table and hands both to a SimpleFilter. The same selects are also placed in the banner.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB.Outputs;
using Privobex.BuildMaster.Data.DB.Results;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Executions
{
    [CanonicalUrl("/executions")]
    [PageTitle("Executions Overview")]
    internal sealed class ExecutionsOverviewPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Count is passed to the database as the row limit, so 25 is used when the argument is
        /// absent.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int Count { get; set; } = 25;
        [QueryStringArgument(IsOptional = true)]
        public string RunState { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Status { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Mode { get; set; }

        /// <summary>
        /// Only Mode can be preset through this URL. The other filters keep their defaults.
        /// </summary>
        public static string BuildUrl(string mode = null)
        {
            return BuildUrl<ExecutionsOverviewPage>(Arg("Mode", mode));
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }

        private Element BuildTable()
        {
            using (var context = new DB.Context())
            {
                // Mode and the view permission are applied after the database has returned Count
                // rows. For example, with Count 25 and 10 of those rows in another mode, only 15
                // rows are shown.
                var rows = context
                    .Executions_GetExecutions(Count, this.RunState, this.Status)
                    .Where(e => (this.Mode == null || this.Mode == e.ExecutionMode_Code))
                    .Where(e => WebUserContext.CanPerformTask(BuildMasterSecuredTask.Applications_ViewApplication, applicationId: e.Application_Id))
                    .Select(e =>
                        new StyledTableRow(
                            new A(ExecutionDetailsPage.BuildUrl(e.Execution_Id), GetExecutionModeName(e)),
                            WUtil.FormatUtcDateTime(e.Start_Date),
                            FormatDuration(e.Start_Date, e.End_Date),
                            e.Application_Name ?? "N/A",
                            GetStatusBlock(e),
                            GetRunStateBlock(e),
                            ""
                        )
                    )
                    .ToList();

                // The "no executions" row is always added but is visible only when the filtered
                // list is empty.
                return new StyledTable(
                    new StyledTableHeaderRow("Type", "Start Date", "Duration", "Application", "Status", "Run State", ""),
                    rows,
                    new StyledTableRow("There are no executions that match the specified criteria.") { Visible = !rows.Any() }
                )
                {
                    ID = "jobs-history"
                };
            }
        }

        private string GetExecutionModeName(Data.Tables.Executions_Extended e)
        {
            // For code "M", the name comes from a second database query per row, returning
            // ExecutionType_Name. Every other code is named through the ExecutionMode domain.
            if (e.ExecutionMode_Code == "M")
            {
                return DB.Executions_GetManualExecution(e.Execution_Id).ExecutionType_Name;
            }

            return Data.Domains.ExecutionMode.GetName(e.ExecutionMode_Code);
        }

        private static InfoBlock GetStatusBlock(Data.Tables.Executions_Extended e)
        {
            // Unrecognised status codes fall through to a grey "Unknown" block. Only "Error" is
            // drawn solid.
            if (e.ExecutionStatus_Code == "S")
                return new InfoBlock("Normal") { BlockType = InfoBlockType.Success, Solid = false };

            if (e.ExecutionStatus_Code == "W")
                return new InfoBlock("Warning") { BlockType = InfoBlockType.Warning, Solid = false };

            if (e.ExecutionStatus_Code == "E")
                return new InfoBlock("Error") { BlockType = InfoBlockType.Error, Solid = true };

            return new InfoBlock("Unknown") { BlockType = InfoBlockType.Secondary, Solid = false };
        }
        private static InfoBlock GetRunStateBlock(Data.Tables.Executions_Extended e)
        {
            // Run state codes other than C, X and P show as an "Unknown" info block.
            if (e.ExecutionRunState_Code == "C")
                return new InfoBlock("Completed") { BlockType = InfoBlockType.Success, Solid = false };

            if (e.ExecutionRunState_Code == "X")
                return new InfoBlock("Executing") { BlockType = InfoBlockType.Information, Solid = false };

            if (e.ExecutionRunState_Code == "P")
                return new InfoBlock("Pending") { BlockType = InfoBlockType.Primary, Solid = false };

            return InfoBlock.Info("Unknown");
        }

        protected override void CreateChildControls()
        {
            // The first option of each select is the default choice and carries an empty value.
            // The other options take their values from the number list or the domain values.
            var countSelect = new Select(
                new Option("25", ""),
                from i in new[] { 100, 250, 500, 1000 }
                select new Option(i.ToString())
            );
            var runStateSelect = new Select(
                new Option("any run state", ""),
                from v in Data.Domains.ExecutionRunState.GetValues()
                select new Option(Data.Domains.ExecutionRunState.GetName(v), v)
            );
            var statusSelect = new Select(
                new Option("any status", ""),
                from v in Data.Domains.ExecutionStatus.GetValues()
                select new Option(Data.Domains.ExecutionStatus.GetName(v), v)
            );
            var modeSelect = new Select(
                new Option("any mode", ""),
                from v in Data.Domains.ExecutionMode.GetValues()
                select new Option(Data.Domains.ExecutionMode.GetName(v), v)
            );

            // The table is built before the filter so the SimpleFilter can be given it.
            var table = BuildTable();

            this.HeadContent.Add(
                new SimpleFilter(table)
                {
                    {"Count", countSelect},
                    {"RunState", runStateSelect},
                    {"Status", statusSelect},
                    {"Mode", modeSelect}
                }
            );

            this.MainContent.Add(
                new Banner(
                    new BannerSection(
                        new Breadcrumb { { "Administration", AdministrationOverviewPage.BuildUrl() } },
                        new H1(this.Title)
                    ),
                    new BannerSection("Count:", countSelect),
                    new BannerSection("Run state:", runStateSelect),
                    new BannerSection("Status:", statusSelect),
                    new BannerSection("Mode:", modeSelect)
                ),
                new ContentContainer(
                    table
                )
            );
        }

        /// <summary>
        /// The duration is the end date minus the start date. A null end means the execution has no
        /// end date and shows "-".
        /// </summary>
        private static string FormatDuration(DateTime start, DateTime? end)
        {
            if (end == null)
                return "-";

            var d = end.Value.Subtract(start);

            var seconds = d.TotalSeconds;
            if (seconds < 60.0)
                return seconds.ToString("G2") + "s";

            var minutes = d.TotalMinutes;
            if (minutes < 60.0)
                return string.Format("{0}min {1}s", (int)minutes, d.Seconds);

            // Hours are truncated and the leftover minutes come from the TimeSpan. For example,
            // 3725 s prints "1h 2min".
            return string.Format("{0}h {1}min", (int)d.TotalHours, d.Minutes);
        }
    }
}
