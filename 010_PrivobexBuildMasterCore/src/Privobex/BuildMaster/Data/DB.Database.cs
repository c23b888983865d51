/*
 * Database-wide calls: one reads a single info row, the other refreshes statistics asynchronously.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    /// <summary>
    /// Forwards to Context.Default.
    /// </summary>
    public static DatabaseInfo_Extended Database_GetInfo() => Context.Default.Database_GetInfo();
    /// <summary>
    /// Returns the task from the Context call so the caller can await the refresh.
    /// </summary>
    public static Task Database_UpdateStatsAsync() => Context.Default.Database_UpdateStatsAsync();

    partial class Context
    {
        /// <summary>
        /// Default value when the procedure returns no row.
        /// </summary>
        public DatabaseInfo_Extended Database_GetInfo() => this.Rows<DatabaseInfo_Extended>("Database_GetInfo").FirstOrDefault();
        /// <summary>Refreshes the planner statistics of every table.</summary>
        public Task Database_UpdateStatsAsync() => this.CallAsync("Database_UpdateStats");
    }
}
