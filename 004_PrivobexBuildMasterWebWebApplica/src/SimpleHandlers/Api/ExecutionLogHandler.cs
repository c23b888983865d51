/*
 * Streams an execution's log as plain text or as a downloadable file. The request gives
 * executionId, an optional numeric level and a download flag, the same query that BuildUrl
 * produces. The handler loads the execution and checks the view privilege for its application and
 * environment. It then reads entries filtered by level and writes each one, through WriteEntries
 * and WriteEntry, into a compressed response stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api;

[CanonicalUrl("/executions/logs")]
internal sealed class ExecutionLogHandler : IHttpAsyncHandler
{
    /// <summary>
    /// The level is written as its integer value and download as "True" or "False", which the
    /// handler's case-insensitive comparison accepts.
    /// </summary>
    public static string BuildUrl(int executionId, MessageLevel level = MessageLevel.Debug, bool download = false)
    {
        return $"/executions/logs?executionId={executionId}&level={(int)level}&download={download}";
    }

    public async Task ProcessRequestAsync(AhHttpContext context)
    {
        // A missing or non-numeric executionId gives 400 before any database work is done.
        if (!int.TryParse(context.Request.QueryString["executionId"], out int executionId))
            throw new HttpException(400, "The specified executionId is invalid.");

        using var db = new DB.Context();

        var exec = await db.Executions_GetExecutionAsync(executionId) ?? throw new HttpException(404, "The specified execution was not found.");

        if (!WebUserContext.CanPerformTask(BuildMasterSecuredTask.Executions_ViewExecution, applicationId: exec.Application_Id, environmentId: exec.Environment_Id))
            throw new HttpException(403, "Builds_ViewDeploymentLogs is required to use this endpoint.");


        // An absent or unparsable level becomes 0, so every entry passes the level filter below.
        int minimumLevel = AH.ParseInt(context.Request.QueryString["level"]) ?? 0;
        var download = string.Equals(context.Request.QueryString["download"], "true", StringComparison.OrdinalIgnoreCase);
        if (download)
        {
            context.Response.ContentType = "application/octet-stream";
            context.Response.AppendHeader("Content-Disposition", $"attachment; filename=\"exec-log-{exec.Execution_Id}.txt\"");
        }
        else
        {
            context.Response.ContentType = "text/plain";
        }

        // Hidden entries are requested only when the user also has the debug-log privilege and the
        // minimum level is not above 0. For example, level=20 excludes hidden entries even for
        // users who have that privilege.
        bool includeHidden = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Executions_ViewDebugLogs, applicationId: exec.Application_Id, environmentId: exec.Environment_Id);

        // Entries below minimumLevel are dropped after reading, comparing the raw integer level.
        var entries = db.Executions_GetLogEntries(exec.Execution_Id, null, null, includeHidden: (YNIndicator)(includeHidden && !(minimumLevel > 0))).Where(e => e.LogEntry_Level >= minimumLevel);

        using var output = context.GetOutputStreamWithCompression();
        WriteEntries(output, entries);
    }

    private static void WriteEntries(Stream output, IEnumerable<ScopedExecutionLogEntries> entries)
    {
        // leaveOpen keeps the compressed output stream open, so its own using disposes it after
        // the writer has flushed on disposal.
        using var writer = new StreamWriter(output, PrivobexLib.UTF8Encoding, bufferSize: 1024 * 64, leaveOpen: true);
        foreach (var entry in entries)
        {
            WriteEntry(writer, entry);
        }
    }
    private static void WriteEntry(TextWriter writer, ScopedExecutionLogEntries entry)
    {
        // The prefix comes from the first threshold the level does not exceed. A level above Error
        // gets no prefix but still gets its date and text.
        if (entry.LogEntry_Level <= (int)MessageLevel.Debug)
        {
            writer.Write("DEBUG: ");
        }
        else if (entry.LogEntry_Level <= (int)MessageLevel.Information)
        {
            writer.Write("INFO : ");
        }
        else if (entry.LogEntry_Level <= (int)MessageLevel.Warning)
        {
            writer.Write("WARN : ");
        }
        else if (entry.LogEntry_Level <= (int)MessageLevel.Error)
        {
            writer.Write("ERROR: ");
        }

        // The "u" format writes the date in the universal sortable pattern ending in Z without
        // converting it; the entry text is stored as UTF-8 bytes and decoded here.
        writer.Write(entry.LogEntry_Date.ToString("u"));
        writer.Write(" - ");
        writer.WriteLine(PrivobexLib.UTF8Encoding.GetString(entry.LogEntry_Text));
    }
}
