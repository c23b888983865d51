/*
 * Runs a batch of database change scripts as a remote job and carries its settings to the server
 * that runs it. ExecuteAsync can first initialize the database's change script record. It then
 * reads the set of executed script GUIDs once and walks the scripts in order, raising
 * ChangeScriptExecuting and ChangeScriptExecuted around each one. Serialize and Deserialize must
 * write and read the same three values in the same order: the provider's XML, the initialize flag,
 * then the scripts as JSON. The job is its own log sink, so messages from the provider end up in
 * the job's log.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.Diagnostics;
using Privobex.Extensibility.DatabaseConnections;
using Privobex.Serialization;

namespace Privobex.BuildMaster.DatabaseConnections
{
    /// <summary>A change script that a job runs or is about to run.</summary>
    public sealed class ChangeScriptEventArgs(string scriptName) : EventArgs
    {
        public string ScriptName { get; } = scriptName;
    }

    /// <summary>
    /// Runs change scripts, in the order given, on the server that reaches the database: scripts that the
    /// database's record already holds are skipped, and the first script that fails stops the rest.
    /// </summary>
    public sealed class ExecuteChangeScriptsJob : RemoteJob, ILogSink
    {
        public DatabaseConnection Provider { get; set; }
        public bool InitializeDatabase { get; set; }
        public ChangeScript2[] ChangeScripts { get; set; } = [];

        public event EventHandler<ChangeScriptEventArgs> ChangeScriptExecuting;
        public event EventHandler<ChangeScriptEventArgs> ChangeScriptExecuted;

        public override async Task<object> ExecuteAsync(CancellationToken cancellationToken)
        {
            if (this.InitializeDatabase)
            {
                this.LogDebug("Initializing the database's change script record...");
                await this.Provider.InitializeDatabaseAsync(cancellationToken).ConfigureAwait(false);
            }

            // The set is read only once, before the loop, and scripts run by this job aren't added
            // to it, so a GUID repeated later in the list is looked up against the set as it stood
            // at the start.
            var executed = (await this.Provider.GetExecutedChangeScriptsAsync(cancellationToken).ConfigureAwait(false)).ToHashSet();
            foreach (var script in this.ChangeScripts)
            {
                // Cancellation is checked before each script's Executing event, so the next script
                // raises no event once the job is cancelled.
                cancellationToken.ThrowIfCancellationRequested();

                this.ChangeScriptExecuting?.Invoke(this, new ChangeScriptEventArgs(script.Script_Name));
                try
                {
                    if (executed.Contains(script.Script_Guid))
                    {
                        this.LogInformation($"{script.Script_Name} has already been executed on this database.");
                        continue;
                    }

                    this.LogInformation($"Executing {script.Script_Name}...");
                    try
                    {
                        // Passing the job as the log sink sends the script's own output to this
                        // job's log.
                        await this.Provider.ExecuteChangeScriptAsync(script.Script_Guid, script.Script_Id, script.Script_Name, script.Script_Text, this, cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Cancellation isn't caught here and ends the job as an exception. Any
                        // other error is logged, and the job returns without running the remaining
                        // scripts.
                        this.LogError($"{script.Script_Name} failed: {ex.Message}");
                        return null;
                    }

                    this.LogInformation($"{script.Script_Name} executed.");
                }
                finally
                {
                    // Because this is in finally, Executed follows every Executing: for a skipped
                    // script, a run script and a failed one alike.
                    this.ChangeScriptExecuted?.Invoke(this, new ChangeScriptEventArgs(script.Script_Name));
                }
            }

            return null;
        }

        /// <summary>The provider goes as persisted XML (its type is known only at run time), the rest as JSON.</summary>
        public override void Serialize(Stream stream)
        {
            using var writer = new BinaryWriter(stream, PrivobexLib.UTF8Encoding, true);
            // BinaryWriter length-prefixes each string, which is what ReadString expects on the
            // other side; leaveOpen keeps the caller's stream usable afterwards.
            writer.Write(this.Provider.SerializeToPersistedObjectXml());
            writer.Write(this.InitializeDatabase);
            writer.Write(JsonSerializer.Serialize(this.ChangeScripts));
        }
        public override void Deserialize(Stream stream)
        {
            using var reader = new BinaryReader(stream, PrivobexLib.UTF8Encoding, true);
            this.Provider = Persistence.DeserializeFromPersistedObjectXml<DatabaseConnection>(reader.ReadString(), true);
            this.InitializeDatabase = reader.ReadBoolean();
            // The JSON property names are those of ChangeScript2, so renaming one of its
            // properties breaks jobs serialized under the old name.
            this.ChangeScripts = JsonSerializer.Deserialize<ChangeScript2[]>(reader.ReadString());
        }

        /// <summary>
        /// Only the level and the text are passed on; the message's exception isn't.
        /// </summary>
        void ILogSink.Log(IMessage message) => this.Log(message.Level, message.Message);

        public sealed class ChangeScript2
        {
            public int Script_Id { get; set; }
            public int? Numeric_Release_Number { get; set; }
            public string Script_Text { get; set; }
            public string Script_Name { get; set; }
            public Guid Script_Guid { get; set; }
        }
    }
}
