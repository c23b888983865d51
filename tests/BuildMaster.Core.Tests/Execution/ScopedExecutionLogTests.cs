/*
 * Writes a root scope and one child scope with three entries for a manual execution through
 * ScopedExecutionLog, then reads them back. Scopes are numbered 1 and 2, and the child points at
 * its parent. Each scope carries its highest entry level: 10 for the root, which holds only an
 * information entry, and 30 for the child, which holds a warning and an error. The child has an
 * end date, and entries come back in the order written.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Execution;
using Privobex.Diagnostics;
using Xunit;

namespace BuildMaster.Core.Tests.Execution;

[Collection("Database")]
public sealed class ScopedExecutionLogTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    [Fact]
    public async Task ScopesAndEntriesAreWrittenInOrderUnderTheirParents()
    {
        int id = DB.Executions_CreateManualExecution("Import Application", "<config/>", true).Value;

        using (var root = ScopedExecutionLog.Create(id))
        {
            root.LogInformation("starting");
            using (var child = root.CreateChildScope("step"))
            {
                child.LogWarning("careful");
                child.Log(MessageLevel.Error, "failed", "details");
            }
            // Awaited inside the using block, so completion is written before the root scope is
            // disposed.
            await root.CompleteAllAsync();
        }

        using var ctx = new DB.Context();
        var scopes = ctx.Executions_GetExecutionLogScopes(id);
        Assert.Equal([(1, (int?)null, (int?)10), (2, 1, 30)], scopes.Select(s => (s.Scope_Sequence, s.Parent_Scope_Sequence, s.HighestLogEntry_Level)));
        Assert.NotNull(scopes[1].End_Date);
        var entries = ctx.Executions_GetLogEntries(id, null, null, true);
        // Entry text is stored as UTF-8 bytes; a message with details reads back as the two joined
        // by a newline.
        Assert.Equal(["starting", "careful", "failed" + Environment.NewLine + "details"], entries.Select(e => System.Text.Encoding.UTF8.GetString(e.LogEntry_Text)));
    }
}
