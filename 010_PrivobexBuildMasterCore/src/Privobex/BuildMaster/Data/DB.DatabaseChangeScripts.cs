/*
 * Change-script access for applications, plus creating and reading executions of those scripts
 * against a database connection. Every read of the list runs one procedure with five arguments in
 * a fixed order: application, release, active, max count, out-of-band. Each overload fills the
 * slot it does not use with null. Static DB methods only forward to Context.Default.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    /// <summary>
    /// Forwards to the single-script lookup on Context.Default.
    /// </summary>
    public static DatabaseChangeScripts_Extended DatabaseChangeScripts_GetChangeScript(int? scriptId) => Context.Default.DatabaseChangeScripts_GetChangeScript(scriptId);
    /// <summary>
    /// releaseNumber, active and maxCount default to null, which leaves that narrowing off.
    /// </summary>
    public static List<DatabaseChangeScripts_Extended> DatabaseChangeScripts_GetChangeScripts(int? applicationId, string releaseNumber = null, YNIndicator? active = null, int? maxCount = null)
        => Context.Default.DatabaseChangeScripts_GetChangeScripts(applicationId, releaseNumber, active, maxCount);
    /// <summary>
    /// This wrapper takes isOutOfBand before active, but passes each by name-matched position to
    /// the Context method, which puts active fourth and isOutOfBand fifth in the procedure call.
    /// </summary>
    public static Task<List<DatabaseChangeScripts_Extended>> DatabaseChangeScripts_GetChangeScriptsAsync(int? applicationId, string releaseNumber = null, YNIndicator? isOutOfBand = null, YNIndicator? active = null)
        => Context.Default.DatabaseChangeScripts_GetChangeScriptsAsync(applicationId, releaseNumber, isOutOfBand, active);
    /// <summary>
    /// No id comes back, so a caller that creates a script must list the scripts again to learn its
    /// id.
    /// </summary>
    public static void DatabaseChangeScripts_CreateOrUpdateChangeScript(int? applicationId, string releaseNumber, string scriptName, string scriptText, YNIndicator? active, string groupName, int? scriptId)
        => Context.Default.DatabaseChangeScripts_CreateOrUpdateChangeScript(applicationId, releaseNumber, scriptName, scriptText, active, groupName, scriptId);
    /// <summary>
    /// Forwards the id unchanged.
    /// </summary>
    public static void DatabaseChangeScripts_DeleteChangeScript(int? scriptId) => Context.Default.DatabaseChangeScripts_DeleteChangeScript(scriptId);
    /// <summary>
    /// scriptIdsCsv carries several script ids in one string, so a single execution can cover a
    /// batch of scripts.
    /// </summary>
    public static int? DatabaseChangeScripts_CreateExecution(int? databaseConnectionId, string scriptIdsCsv) => Context.Default.DatabaseChangeScripts_CreateExecution(databaseConnectionId, scriptIdsCsv);
    /// <summary>
    /// Reads back an execution by the id that DatabaseChangeScripts_CreateExecution returned.
    /// </summary>
    public static DatabaseChangeScriptExecutions_Extended DatabaseChangeScripts_GetExecution(int? executionId) => Context.Default.DatabaseChangeScripts_GetExecution(executionId);

    partial class Context
    {
        /// <summary>
        /// Default value when no script matches the id.
        /// </summary>
        public DatabaseChangeScripts_Extended DatabaseChangeScripts_GetChangeScript(int? scriptId) => this.Rows<DatabaseChangeScripts_Extended>("DatabaseChangeScripts_GetChangeScript", scriptId).FirstOrDefault();
        /// <summary>In release order; the release, the active flag and a count narrow the list.</summary>
        public List<DatabaseChangeScripts_Extended> DatabaseChangeScripts_GetChangeScripts(int? applicationId, string releaseNumber = null, YNIndicator? active = null, int? maxCount = null)
            => this.Rows<DatabaseChangeScripts_Extended>("DatabaseChangeScripts_GetChangeScripts", applicationId, releaseNumber, active, maxCount, null);
        /// <summary>isOutOfBand Yes lists the scripts without a release, No those with one.</summary>
        public Task<List<DatabaseChangeScripts_Extended>> DatabaseChangeScripts_GetChangeScriptsAsync(int? applicationId, string releaseNumber = null, YNIndicator? isOutOfBand = null, YNIndicator? active = null)
            => this.RowsAsync<DatabaseChangeScripts_Extended>("DatabaseChangeScripts_GetChangeScripts", applicationId, releaseNumber, active, null, isOutOfBand);
        /// <summary>A new script when no id is given; the release is found by its number in the application.</summary>
        public void DatabaseChangeScripts_CreateOrUpdateChangeScript(int? applicationId, string releaseNumber, string scriptName, string scriptText, YNIndicator? active, string groupName, int? scriptId)
            => this.Call("DatabaseChangeScripts_CreateOrUpdateChangeScript", applicationId, releaseNumber, scriptName, scriptText, active, groupName, scriptId);
        /// <summary>
        /// Returns nothing and reports no count.
        /// </summary>
        public void DatabaseChangeScripts_DeleteChangeScript(int? scriptId) => this.Call("DatabaseChangeScripts_DeleteChangeScript", scriptId);
        /// <summary>A pending change-script execution against the connection; returns its id.</summary>
        public int? DatabaseChangeScripts_CreateExecution(int? databaseConnectionId, string scriptIdsCsv) => this.Scalar<int?>("DatabaseChangeScripts_CreateExecution", databaseConnectionId, scriptIdsCsv);
        /// <summary>
        /// Takes the first row, or the default value when the id matches no execution.
        /// </summary>
        public DatabaseChangeScriptExecutions_Extended DatabaseChangeScripts_GetExecution(int? executionId) => this.Rows<DatabaseChangeScriptExecutions_Extended>("DatabaseChangeScripts_GetExecution", executionId).FirstOrDefault();
    }
}
