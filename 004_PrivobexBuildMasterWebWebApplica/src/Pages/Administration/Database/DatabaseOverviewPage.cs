/*
 * Builds the database administration overview page. It shows two tabs, a table of connection and
 * server details, and extra sections that depend on which database backend is active.
 * CreateChildControlsAsync reads server info from DB.Database_GetInfo and then branches on
 * SharedConfig.PostgresEnabled. The PostgreSQL branch adds export and import links, transaction ID
 * age and logging rows, and a ten-row table statistics grid from DatabaseMan.GetDatabaseInfoAsync.
 * The other branch adds SQL Server recovery model, read committed snapshot and statistics rows.
 * HigherDate and GetSafeConnectionString are helpers for the vacuum and analyze times and for the
 * connection string display.
 */
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DatabaseMan;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web;
using Microsoft.Data.SqlClient;
using Npgsql;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Database;

[CanonicalUrl("/administration/database")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
[PageTitle("Database Overview Page")]
internal sealed class DatabaseOverviewPage : BuildMasterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<DatabaseOverviewPage>();

    protected override async Task CreateChildControlsAsync()
    {
        // The Overview tab is marked selected because it points back to this page, while the
        // second tab links to the tables page.
        var tabs = new ContentContainer(
            new SolidTabs(
                [
                    new Tab("Overview", BuildUrl(), selected: true),
                    new Tab("Tables & Data Storage", DatabaseTablesPage.BuildUrl(), selected: false),
                ]
            )
        );

        this.MainContent.Add(
            new SimpleAdministrationBanner( Title ),
            tabs
        );

        // The cache is invalidated before anything is read, so values such as
        // Diagnostics.DbVersion shown below are not served from an older cached copy.
        BuildMasterConfig.InvalidateCache();
        // dbInfo may be null, so every later use goes through a null-conditional read with an
        // "Unknown" or "unknown" fallback.
        DatabaseInfo_Extended dbInfo = DB.Database_GetInfo();

        if (!SharedConfig.PostgresEnabled)
        {
            tabs.Controls.Add(
                new CuteInfoBox(
                    "PostgreSQL Backend",
                    new SimplePageControl(
                        new P("BuildMaster includes an embedded database engine (PostgreSQL).\nThis engine can replace Microsoft SQL Server and make BuildMaster even easier to maintain."),
                        new P("To try out the new database backend, you'll need to migrate data from your existing database (Microsoft SQL Server)."),
                        new P("Note that Microsoft SQL Server will continue to be supported as a database backend through at least BuildMaster 2026."),
                        new ActionButtonContainer( new ButtonLink("https://docs.example/docs/installation/postgresql#migrating-from-sqlserver-bm?utm_source=buildmaster&utm_medium=product&utm_campaign=buildmaster25", "Learn More »")
                            {
                                Target = "_blank"
                            })
                    ),
                    "migrate-sql.svg"
                )
            );
        }

        // One details table holds the five common rows and is shared by both branches.
        // Backend-specific rows are added later to this same instance.
        var detailsTable = new AhTable(
            new AhTableRow(["Name:", new AhTableCell(dbInfo?.Database_Name ?? "Unknown")]),
            new AhTableRow(["Collation:", dbInfo?.Collation_Name ?? "Unknown"]),
            new AhTableRow(["Connection String:", GetSafeConnectionString()]),
            new AhTableRow(["DB Schema:", BuildMasterConfig.Diagnostics.DbVersion ?? "Unknown"]),
            new AhTableRow(["Database Server:", dbInfo?.ServerVersion_Text ?? "Unknown"])
        )
        {
            Class = "details"
        };

        if (SharedConfig.PostgresEnabled)
        {
            tabs.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading(
                        "Database Details",
                        new A(ExportDatabasePage.BuildUrl(), "export").ToModalLink(),
                        " | ",
                        new A(ImportDatabasePage.BuildUrl(), "import").ToModalLink()
                    ),
                    detailsTable
                )
            );

            // When stats is null, the statistics rows and the grid are skipped, but the details
            // container added above still shows the five common rows.
            var stats = await DatabaseMan.GetDatabaseInfoAsync(this.Context.CancellationToken);
            if (stats != null)
            {
                // The switch arms are tested from top to bottom, so the higher threshold must come
                // first. An age of 1,200,000,000 gives Error, 750,000,000 gives Warning, and 100
                // gives a non-solid Success block.
                InfoBlock txBlock = stats.TransactionIdAge switch
                {
                    >= 1000000000 => InfoBlock.Error(new A(VacuumFreezeDatabasePage.BuildUrl(), "Action Recommended").ToModalLink()),
                    >= 500000000 => InfoBlock.Warning(new A(VacuumFreezeDatabasePage.BuildUrl(), "Monitor").ToModalLink()),
                    _ => new InfoBlock(InfoBlockType.Success, new A(VacuumFreezeDatabasePage.BuildUrl(), "Healthy").ToModalLink()) { Solid = false }
                };

                detailsTable.AddRow("Transaction ID Age:", new AhTableCell(stats.TransactionIdAge, " ", txBlock));

                // Active PostgreSQL logging is flagged as a warning, and inactive logging is shown
                // as success. Both link to the logging configuration page.
                if (DatabaseMan.IsPostgresLoggingEnabled())
                    detailsTable.AddRow("Logging:", new AhTableCell(InfoBlock.Warning(new A(ConfigureDatabaseLoggingPage.BuildUrl(), "Enabled").ToModalLink())));
                else
                    detailsTable.AddRow("Logging:", new AhTableCell(new InfoBlock(InfoBlockType.Success, new A(ConfigureDatabaseLoggingPage.BuildUrl(), "Inactive").ToModalLink()) { Solid = false }));

                // Sorting descending on the boolean puts large tables first: Size of at least
                // 1,000,000 or at least 1000 live plus dead tuples. Ties are broken by bloat, then
                // by tuple count. For example, a table of Size 500 with 90% bloat ranks below one
                // of Size 2,000,000 with 1% bloat.
                var top10 = stats.TableStats
                    .OrderByDescending(t => t.Size >= 1_000_000 || (t.LiveTuples + t.DeadTuples) >= 1000)
                    .ThenByDescending(t => t.Bloat)
                    .ThenByDescending(t => t.LiveTuples + t.DeadTuples)
                    .Take(10);

                var tableStatsTable =
                    new AhTable(
                        new AhTableHeaderRow("Table", "Size", "Rows", "Wasted Space", "Last Vacuum", "Last Analyze")
                    );

                // Each row shows the newer of the manual and automatic vacuum or analyze time. "
                // (auto)" is added only when the automatic time is strictly later, with a missing
                // time counting as DateTime.MinValue. Bloat uses P0, so 0.25 appears as a whole
                // percent.
                foreach (var t in top10)
                {
                    tableStatsTable.AddRow(
                        t.Name,
                        WUtil.FormatSize(t.Size),
                        WUtil.FormatCount(t.LiveTuples),
                        $"{t.Bloat:P0} ({WUtil.FormatCount(t.DeadTuples)} dead)",
                        WUtil.FormatUtcDateTime(HigherDate(t.LastVacuum, t.LastAutoVacuum), DateTimeFormat.YearMonthDayHoursMinutesUTC) + (t.LastAutoVacuum.GetValueOrDefault() > t.LastVacuum.GetValueOrDefault() ? " (auto)" : ""),
                        WUtil.FormatUtcDateTime(HigherDate(t.LastAnalyze, t.LastAutoAnalyze), DateTimeFormat.YearMonthDayHoursMinutesUTC) + (t.LastAutoAnalyze.GetValueOrDefault() > t.LastAnalyze.GetValueOrDefault() ? " (auto)" : "")
                    );
                }

                tabs.Controls.Add(
                    new TitledContainer(
                        new TitledContainerHeading("Top Table Statistics", new A(VacuumDatabasePage.BuildUrl(), "vacuum & analyze").ToModalLink()),
                        tableStatsTable
                    )
                );
            }
        }
        else
        {
            // An unknown recovery model shows as "Unknown (-1)". The value 1 is the one the
            // tooltip calls FULL, and it turns the text into a warning block.
            object recoveryText = $"{dbInfo?.RecoveryModelDesc_Text ?? "Unknown"} ({dbInfo?.RecoveryModel ?? -1})";
            if (dbInfo?.RecoveryModel == 1)
                recoveryText = new InfoBlock(InfoBlockType.Warning, recoveryText) { Title = "This should be SIMPLE; a FULL recovery model is not required for ProGet, but this setting will cause \nperformance to severely be degraded." };

            // When known, the flag is rendered as the text of a bool comparison, so 1 becomes True
            // and anything else becomes False. A missing value becomes "unknown".
            object rcsText = $"{(dbInfo?.IsReadCommittedSnapshotOn.HasValue == true ? (object)(dbInfo.IsReadCommittedSnapshotOn == 1) : "unknown")}";
            // The warning applies whenever the value is not 1, which includes a null dbInfo or an
            // unknown setting.
            if (dbInfo?.IsReadCommittedSnapshotOn != 1)
                rcsText = new InfoBlock(InfoBlockType.Warning, rcsText) { Title = "This should be True; disabling RCS will cause performance to severely be degraded." };

            // These rows are appended after the five common rows, so they appear at the end of the
            // details table.
            detailsTable.Body.Rows.AddRange(
            [
                new AhTableRow("Recovery Model:", recoveryText),
                new AhTableRow("Read Committed Snapshot:", rcsText ),
                new AhTableRow("Auto Update Stats:", new AhTableCell($"{(dbInfo?.IsAutoUpdateStatsOn.HasValue == true ? (object)(dbInfo.IsAutoUpdateStatsOn == 1) : "unknown")} ", new A(UpdateStatisticsPage.BuildUrl(), "[manual update]").ToModalLink()))
            ] );

            tabs.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading("Database Details", new A(ExportDatabasePage.BuildUrl(), "export").ToModalLink()),
                    detailsTable
                )
            );
        }
    }

    /// <summary>
    /// Null dates are compared as DateTime.MinValue, and ties return b. For example, a=null with
    /// b=a real time returns b, and when both are null the result is null.
    /// </summary>
    internal static DateTime? HigherDate(DateTime? a, DateTime? b)
    {
        if (a.GetValueOrDefault() > b.GetValueOrDefault()) return a;
        return b;
    }

    /// <summary>
    /// The SQL Server string is used whenever it is non-empty. Otherwise the PostgreSQL string is
    /// parsed instead.
    /// </summary>
    internal static string GetSafeConnectionString()
    {
        if (!string.IsNullOrEmpty(SharedConfig.ConnectionString))
        {
            var mssqlBuilder = new SqlConnectionStringBuilder(SharedConfig.ConnectionString);
            // A non-blank password is replaced with exactly ten asterisks, so the shown value does
            // not reveal its length. An empty or blank password is left unchanged.
            if (!string.IsNullOrWhiteSpace(mssqlBuilder.Password))
                mssqlBuilder.Password = new string('*', 10);
            // ToString rebuilds the string from the builder's parsed keys, so its layout can
            // differ from the configured text.
            return mssqlBuilder.ToString();
        }
        else
        {
            var builder = new NpgsqlConnectionStringBuilder(SharedConfig.PostgresConnectionString);
            if (!string.IsNullOrWhiteSpace(builder.Password))
                builder.Password = new string('*', 10);
            return builder.ToString();
        }
    }
}
