/*
 * Runs one execution's database change scripts on a remote agent server and records the outcome in
 * the execution log. ExecuteAsync checks the execution record and resolves the listed script ids
 * against the application's scripts. It then deserializes the database connection, checks the
 * server's environment when required, and hands an ExecuteChangeScriptsJob to the agent. The job's
 * events feed back into this object: each script opens a child log scope under a root scope,
 * messages go to the open scope, and a finished-script counter drives GetStatus. Every log call
 * can raise the highest level seen, and that level decides the final completion code.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Documentation;
using Privobex.BuildMaster.DatabaseConnections;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.Diagnostics;
using Privobex.Extensibility.DatabaseConnections;
using static Privobex.PrivobexLib;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions;

internal sealed class ActiveChangeScriptExecution : ActiveExecution
{
    /// <summary>
    /// Execution record that supplies the execution id, application, server, database connection
    /// and the comma-separated script ids.
    /// </summary>
    private readonly Data.Tables.DatabaseChangeScriptExecutions_Extended exec;
    private readonly CancellationTokenSource tokenSource = new();
    private readonly object logLock = new();

    /// <summary>
    /// Highest message level logged so far. It only rises, and the finally block of ExecuteAsync
    /// maps it to the completion code.
    /// </summary>
    private MessageLevel highestLevel = MessageLevel.Debug;
    /// <summary>
    /// Scope created at the start of ExecuteAsync with no parent; validation errors and any
    /// messages outside a script are written here.
    /// </summary>
    private int rootScopeSequence;

    /// <summary>
    /// Scope of the script currently running, or null between scripts so that job messages fall
    /// back to the root scope.
    /// </summary>
    private int? currentScopeSequence;

    /// <summary>
    /// Progress counters read by GetStatus: changeScriptCount is set once the scripts are resolved,
    /// and currentChangeScript counts finished scripts.
    /// </summary>
    private int changeScriptCount;
    private int currentChangeScript;
    private string? currentScriptName;

    public ActiveChangeScriptExecution(Data.Tables.DatabaseChangeScriptExecutions_Extended exec)
    {
        this.exec = exec;
    }

    public override string Description => "Execute " + this.exec.Application_Name + " change scripts";

    public override ActiveExecutionStatus GetStatus()
    {
        // The fields are copied to locals once, so the comparison and the percentage use one
        // consistent set of values while the job updates them.
        var totalChangeScripts = this.changeScriptCount;
        var currentChangeScript = this.currentChangeScript;
        var currentScriptName = this.currentScriptName;
        // This also covers the time before any scripts are resolved, when both counts are zero and
        // the status reports 100 percent.
        if (currentChangeScript >= totalChangeScripts)
        {
            return new ActiveExecutionStatus(null, 100);
        }
        else
        {
            // For example, 2 of 5 scripts finished gives (int)(100.0 * 0.4) = 40; the cast
            // truncates, so 2 of 3 gives 66.
            var percent = (int)(100.0 * ((double)currentChangeScript / (double)totalChangeScripts));
            return currentScriptName == null
                ? new ActiveExecutionStatus(new OperationStatus("Execute change scripts"), percent)
                : new ActiveExecutionStatus(new OperationStatus(new RichDescription("Execute ", new Hilite(currentScriptName)).ToHtml()), percent);
        }
    }
    public override void Cancel()
    {
        this.tokenSource?.Cancel();
    }

    public override async Task ExecuteAsync()
    {
        // The root scope is created before the try block, so log entries written from the try,
        // catch and finally paths have a scope to refer to.
        this.rootScopeSequence = DB.Executions_CreateLogScope(this.exec.Execution_Id, UTF8Encoding.GetBytes(string.Empty), null, DateTime.UtcNow).Value;

        try
        {
            // Each early return below still reaches the finally block. An Error logged here makes
            // the execution complete with "E", and a Warning makes it complete with "W".
            if (this.exec.Server_Id == null)
            {
                this.Log(this.rootScopeSequence, MessageLevel.Error, "Execution does not have a target server.");
                return;
            }

            if (string.IsNullOrWhiteSpace(this.exec.ScriptIds_Csv))
            {
                this.Log(this.rootScopeSequence, MessageLevel.Warning, "Execution does not have any change scripts to run.");
                return;
            }
            // Blank entries are skipped, and each remaining entry is trimmed and parsed. Entries
            // whose parse yields no value are dropped, so "3, x,,7" yields ids 3 and 7.
            var scriptIds = this.exec.ScriptIds_Csv!.Split(',')
                .Where(i => !string.IsNullOrWhiteSpace(i))
                .Select(i => new { Text = i, Id = AH.ParseInt(i.Trim()) })
                .Where(a => a.Id.HasValue)
                .ToArray();

            // Ids are joined against the application's scripts, so ids not found there are dropped
            // and a repeated id yields the script more than once. The result is ordered by numeric
            // release number, then by script name, and that is the order handed to the job.
            var scripts = scriptIds
                .Join(DB.DatabaseChangeScripts_GetChangeScripts(this.exec.Application_Id, null, true), a => a.Id!.Value, s => s.Script_Id, (a, s) => new { a, s })
                .OrderBy(a => a.s.Numeric_Release_Number)
                .ThenBy(a => a.s.Script_Name)
                .Select(a => a.s)
                .ToList();
            // Reached when every id was unparseable or matched no script of the application.
            if (scripts.Count == 0)
            {
                this.Log(this.rootScopeSequence, MessageLevel.Warning, "Execution does not have any change scripts to run.");
                return;
            }

            this.changeScriptCount = scripts.Count;
            this.Log(this.rootScopeSequence, MessageLevel.Debug, "Initializing database connection...");

            var connection = DB.DatabaseConnections_GetConnection(this.exec.DatabaseConnection_Id);
            // The connection configuration is stored as persisted-object XML and is deserialized
            // into the concrete DatabaseConnection provider that is passed to the job.
            var provider = Persistence.DeserializeFromPersistedObjectXml<DatabaseConnection>(connection.DatabaseConnection_Configuration, true);
            this.Log(this.rootScopeSequence, MessageLevel.Debug, "Database connection is " + provider.GetType().FullName);

            this.Log(this.rootScopeSequence, MessageLevel.Debug, "Conneting to server " + exec.Server_Name + "...");
            using (var agent = BuildMasterAgent.Create(this.exec.Server_Id.Value))
            {
                var switcher = agent.TryGetService<Privobex.Agents.IRemoteJobExecuter>();
                // Without the remote job executer service the job cannot run on this server, so
                // the execution ends with an error.
                if (switcher == null)
                {
                    this.Log(this.rootScopeSequence, MessageLevel.Error, "Server " + exec.Server_Name + " does not have a hosted agent.");
                    return;
                }

                if (connection.RestrictEnvironment_Indicator)
                {
                    this.Log(this.rootScopeSequence, MessageLevel.Debug, "Verifying environment compatibility...");
                    // When the connection is restricted to an environment, the target server must
                    // be one of that environment's active servers.
                    if (!SDK.GetServersInEnvironment(connection.Environment_Id).Where(s => s.Active).Any(s => s.Id == this.exec.Server_Id.Value))
                    {
                        this.Log(this.rootScopeSequence, MessageLevel.Error, $"Specified database connection is configured to restrict executions to the {connection.Environment_Name} environment, " +
                            $"and {exec.Server_Name} is not associated with that environment.");
                        return;
                    }
                }

                this.Log(this.rootScopeSequence, MessageLevel.Debug, "Connected to server, starting remote job...");
                var job = new ExecuteChangeScriptsJob
                {
                    Provider = provider,
                    InitializeDatabase = true,
                    ChangeScripts = scripts.Select(
                        s => new ExecuteChangeScriptsJob.ChangeScript2
                        {
                            Script_Id = s.Script_Id,
                            Numeric_Release_Number = s.Numeric_Release_Number,
                            Script_Text = s.Script_Text,
                            Script_Name = s.Script_Name,
                            Script_Guid = s.Script_Guid
                        }
                    ).ToArray()
                };
                // The handlers are attached before ExecuteJobAsync, so script progress and
                // messages during the run reach this object's counters and log scopes.
                job.MessageLogged += this.Job_MessageLogged;
                job.ChangeScriptExecuting += this.Job_ChangeScriptExecuting;
                job.ChangeScriptExecuted += this.Job_ChangeScriptExecuted;

                // The token lets Cancel stop the job; an OperationCanceledException that results
                // is logged as a cancellation by HandleException.
                await switcher.ExecuteJobAsync(job, this.tokenSource.Token);
            }
        }
        catch (AggregateException ex)
        {
            // The inner exception is unwrapped, so a cancellation wrapped in an AggregateException
            // is still reported as a cancellation.
            this.HandleException(ex.InnerException!);
        }
        catch (Exception ex)
        {
            this.HandleException(ex);
        }
        finally
        {
            // Maps the highest level logged to the completion code: Error or above gives "E",
            // Warning gives "W", and anything lower gives "S".
            DB.Executions_CompleteExecution(this.exec.Execution_Id, this.highestLevel >= MessageLevel.Error ? "E" : this.highestLevel >= MessageLevel.Warning ? "W" : "S");
        }
    }

    private void HandleException(Exception ex)
    {
        // Both branches log at Error level, so a canceled or failed run completes with "E".
        if (ex is OperationCanceledException)
        {
            this.Log(this.rootScopeSequence, MessageLevel.Error, "Change script execution was canceled.");
        }
        else
        {
            this.Log(this.rootScopeSequence, MessageLevel.Error, "Unhandled exception: " + ex.ToString());
        }
    }
    protected override void Dispose(bool disposing)
    {
        this.tokenSource.Dispose();
        base.Dispose(disposing);
    }

    private void Log(int scopeSequence, MessageLevel level, string message)
    {
        if (this.highestLevel < level)
        {
            this.highestLevel = level;
        }

        DB.Executions_AddLogEntry(this.exec.Execution_Id, scopeSequence, (int)level, UTF8Encoding.GetBytes(message), DateTime.UtcNow);
    }

    private void Job_ChangeScriptExecuting(object? sender, ChangeScriptEventArgs e)
    {
        lock (this.logLock)
        {
            // The script name is published atomically for GetStatus, which reads it without taking
            // the lock.
            Interlocked.Exchange(ref this.currentScriptName, e.ScriptName);
            // Opens a child scope, named after the script, under the root scope; messages logged
            // until the script completes go into it.
            this.currentScopeSequence = DB.Executions_CreateLogScope(this.exec.Execution_Id, UTF8Encoding.GetBytes(e.ScriptName), this.rootScopeSequence, DateTime.UtcNow);
        }
    }
    private void Job_ChangeScriptExecuted(object? sender, ChangeScriptEventArgs e)
    {
        // Counted outside the lock because GetStatus reads this field without locking; Interlocked
        // keeps the increment atomic.
        Interlocked.Increment(ref this.currentChangeScript);
        lock (this.logLock)
        {
            // The null check skips closing when no scope is open. Resetting to null sends later
            // messages to the root scope.
            if (this.currentScopeSequence != null)
            {
                DB.Executions_CompleteLogScope(this.exec.Execution_Id, this.currentScopeSequence, DateTime.UtcNow);
                this.currentScopeSequence = null;
            }
        }
    }
    private void Job_MessageLogged(object? sender, LogMessageEventArgs e)
    {
        lock (this.logLock)
        {
            // The lock keeps a message from being written to a scope that another handler is
            // opening or closing at the same time.
            this.Log(this.currentScopeSequence ?? this.rootScopeSequence, e.Level, e.Message);
        }
    }
}
