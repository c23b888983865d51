using System;
using System.Collections.Generic;
using Privobex.BuildMaster.Data;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Execution
{
    /// <summary>Writes messages gathered in memory to one scope of an execution's log, in order, through the caller's connection.</summary>
    public static class BatchLogger
    {
        public static void WriteLogMessages(DB.Context db, int executionId, int logScopeId, IEnumerable<IMessage> messages)
        {
            foreach (var message in messages)
            {
                var text = string.IsNullOrEmpty(message.Details) ? message.Message : message.Message + Environment.NewLine + message.Details;
                db.Executions_AddLogEntry(executionId, logScopeId, (int)message.Level, PrivobexLib.UTF8Encoding.GetBytes(text ?? string.Empty), DateTime.UtcNow);
            }
        }
    }
}
