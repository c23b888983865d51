/*
 * Shows recent executions as a table that can be filtered. Count, RunState, Status and Mode are
 * bound from the query string. BuildTable asks the database for up to Count executions by run
 * state and status, then drops rows by mode and by the user's per-application view right.
 * CreateChildControls builds four filter drop-downs and gives them and the table to a
 * SimpleFilter. It also shows the same drop-downs in the banner.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Executions;

[CanonicalUrl("/executions")]
[PageTitle("Executions Overview")]
internal sealed class ListExecutionsPage : BuildMasterSimplePage, IPrivilegesValidator
{
    public static string BuildUrl(string? mode = null) => HttpArgumentProvider.BuildUrl<ListExecutionsPage>(Arg("Mode", mode));

    /// <summary>
    /// Upper bound on rows requested from the database. The page may show fewer rows after the
    /// in-memory filters.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int Count { get; set; } = 25;

    [QueryStringArgument(IsOptional = true)]
    public string? RunState { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public string? Status { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public string? Mode { get; set; }

    private Element BuildTable()
    {
        // The context is disposed when BuildTable returns. ToList below runs the query and builds
        // every row while the context is still open.
        using var context = new Data.DB.Context();

        // Count, RunState and Status go to the database call, but Mode and the view privilege are
        // applied afterwards in memory. With Count 25 and only 10 rows of the chosen mode among
        // those 25, 10 rows show.
        var rows = (from e in context.Executions_GetExecutions(this.Count, this.RunState, this.Status)
                    where Mode == null || Mode == e.ExecutionMode_Code
                    where WebUserContext.CanPerformTask(BuildMasterSecuredTask.Executions_ViewExecution, applicationId: e.Application_Id)
                    select new StyledTableRow(
                        new A(ExecutionDetailsPage.BuildUrl(e.Execution_Id), GetExecutionModeName(e)),
                        WUtil.FormatUtcDateTime(e.Start_Date),
                        FormatDuration(e.Start_Date, e.End_Date),
                        e.Application_Name ?? "N/A",
                        GetStatusBlock(e),
                        GetRunStateBlock(e),
                        ""
                    )).ToList();

        var table = new StyledTable(
            new StyledTableHeaderRow("Type", "Start Date", "Duration", "Application", "Status", "Run State", ""),

            rows,

            new StyledTableRow("There are no executions that match the specified criteria.")
            {
                Visible = !rows.Any()
            }
        )
        {
            ID = "jobs-history"
        };

        return table;
    }

    /// <summary>
    /// Manual executions (code M) cost one extra database lookup per row to get the execution type
    /// name. Other codes are resolved through ExecutionMode, and a code that makes it throw is
    /// shown as Unknown with the raw code.
    /// </summary>
    private string GetExecutionModeName(Data.Tables.Executions_Extended e)
    {
        if (e.ExecutionMode_Code == "M")
        {
            var execInfo = DB.Executions_GetManualExecution(e.Execution_Id);
            return execInfo.ExecutionType_Name;
        }
        else
        {
            try
            {
                return Data.Domains.ExecutionMode.GetName(e.ExecutionMode_Code);
            }
            catch
            {
                return "Unknown (" + e.ExecutionMode_Code + ")";
            }
        }
    }

    private static InfoBlock GetStatusBlock(Data.Tables.Executions_Extended e)
    {
        // Only the Error block is built with Solid set. Unrecognized codes fall through to
        // Unknown.
        if (e.ExecutionStatus_Code == "S")
            return new InfoBlock("Normal") { BlockType = InfoBlockType.Success, Solid = false };
        else if (e.ExecutionStatus_Code == "W")
            return new InfoBlock("Warning") { BlockType = InfoBlockType.Warning, Solid = false };
        else if (e.ExecutionStatus_Code == "E")
            return new InfoBlock("Error") { BlockType = InfoBlockType.Error, Solid = true };
        else
            return new InfoBlock("Unknown") { BlockType = InfoBlockType.Unknown, Solid = false };
    }
    private static InfoBlock GetRunStateBlock(Data.Tables.Executions_Extended e)
    {
        // Unrecognized run-state codes fall back to InfoBlock.Info instead of the Unknown block
        // type.
        if (e.ExecutionRunState_Code == "C")
            return new InfoBlock("Completed") { BlockType = InfoBlockType.Success, Solid = false };
        else if (e.ExecutionRunState_Code == "X")
            return new InfoBlock("Executing") { BlockType = InfoBlockType.Executing, Solid = false };
        else if (e.ExecutionRunState_Code == "P")
            return new InfoBlock("Pending") { BlockType = InfoBlockType.Pending, Solid = false };
        else
            return InfoBlock.Info("Unknown");
    }

    protected override void CreateChildControls()
    {
        // The first option of each select has an empty value. The count select labels its first
        // option 25, the same as the property's default.
        Select countSelect = new Select(new Option("25", ""), from i in new[] { 100, 250, 500, 1000 } select new Option(i.ToString()));
        Select runStateSelect = new Select(new Option("any run state", ""), from v in Data.Domains.ExecutionRunState.GetValues() select new Option(Data.Domains.ExecutionRunState.GetName(v), v));
        Select statusSelect = new Select(new Option("any status", ""), from v in Data.Domains.ExecutionStatus.GetValues() select new Option(Data.Domains.ExecutionStatus.GetName(v), v));
        Select modeSelect = new Select(new Option("any mode", ""), from v in Data.Domains.ExecutionMode.GetValues() select new Option(Data.Domains.ExecutionMode.GetName(v), v));
        var executionsTable = BuildTable();

        // The keys match the query-string property names. The same Select instances also go into
        // the banner below.
        this.HeadContent.Add(
            new SimpleFilter(executionsTable)
            {
                { "Count", countSelect },
                { "RunState", runStateSelect },
                { "Status", statusSelect },
                { "Mode", modeSelect }
            }
        );

        this.MainContent.Add(
            new Banner(
                new BannerSection(new Breadcrumb { { "Administration", AdministrationOverviewPage.BuildUrl() } }, new H1(this.Title)),
                new BannerSection("Count:", countSelect),
                new BannerSection("Run state:", runStateSelect),
                new BannerSection("Status:", statusSelect),
                new BannerSection("Mode:", modeSelect)
            ),
            new ContentContainer(new BorderBox(executionsTable))
        );
    }

    /// <summary>
    /// A missing end date yields "-". Under a minute shows two significant digits, e.g. 12.34s
    /// gives "12s". Under an hour shows whole minutes plus seconds, e.g. 90s gives "1min 30s".
    /// Longer durations show whole hours plus minutes, e.g. 3725s gives "1h 2min".
    /// </summary>
    private static string FormatDuration(DateTime start, DateTime? end)
    {
        if (end == null)
            return "-";

        var duration = end.Value.Subtract(start);
        if (duration.TotalSeconds < 60)
            return duration.TotalSeconds.ToString("G2") + "s";
        else if (duration.TotalMinutes < 60)
            return $"{(int)duration.TotalMinutes}min {duration.Seconds}s";
        else
            return $"{(int)duration.TotalHours}h {duration.Minutes}min";
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}
