using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Serialization;

namespace Privobex.Extensibility.DatabaseConnections
{
    /// <summary>
    /// A database that change scripts run against, reached by its connection string. The database keeps
    /// its own record of the change scripts run on it, so a script runs once on each database.
    /// </summary>
    public abstract class DatabaseConnection
    {
        [Persistent(Encrypted = true)]
        public string ConnectionString { get; set; }

        /// <summary>Creates the database's record of change scripts when it has none yet.</summary>
        public abstract Task InitializeDatabaseAsync(CancellationToken cancellationToken);
        /// <summary>The change scripts (by their guid) that the database's record says have run.</summary>
        public abstract Task<IReadOnlyCollection<Guid>> GetExecutedChangeScriptsAsync(CancellationToken cancellationToken);
        /// <summary>Runs the script and records it as run; a failing script is not recorded.</summary>
        public abstract Task ExecuteChangeScriptAsync(Guid scriptGuid, int scriptId, string scriptName, string scriptText, ILogSink log, CancellationToken cancellationToken);
    }
}
