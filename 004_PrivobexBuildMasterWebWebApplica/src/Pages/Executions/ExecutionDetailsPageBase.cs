using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Diagnostics;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Executions
{
    /// <summary>
    /// An execution's details page: the breadcrumb its kind of execution gets, and its log as a tree of scopes.
    /// </summary>
    internal abstract class ExecutionDetailsPageBase : ExecutionPageBase
    {
        public abstract void AddBreadcrumb();

        private static string LevelCssClass(int? level) => level switch
        {
            >= (int)MessageLevel.Error => "error",
            (int)MessageLevel.Warning => "warning",
            (int)MessageLevel.Information => "info",
            null => "none",
            _ => "debug"
        };

        /// <summary>
        /// One log entry as the page and its script show it.
        /// </summary>
        public sealed class ScopedExecutionLogEntryData
        {
            public ScopedExecutionLogEntryData(ScopedExecutionLogEntries entry)
            {
                this.scopeSeq = entry.Scope_Sequence;
                this.seq = entry.LogEntry_Sequence;
                this.level = entry.LogEntry_Level;
                this.text = PrivobexLib.UTF8Encoding.GetString(entry.LogEntry_Text ?? []);
                this.cssClass = LevelCssClass(entry.LogEntry_Level);
                this.date = entry.LogEntry_Date;
            }

            public int scopeSeq { get; }
            public int seq { get; }
            public int level { get; }
            public string text { get; }
            public string cssClass { get; }
            public DateTime date { get; }
        }

        /// <summary>
        /// One scope of the log. Its entries are null when none were loaded with the page; the script then asks
        /// for them when the scope is opened.
        /// </summary>
        public sealed class ScopedExecutionLogData
        {
            public ScopedExecutionLogData(ExecutionLogScopes scope, IEnumerable<ScopedExecutionLogEntryData> entries, ISet<int> forcedExpandedScopes)
            {
                this.seq = scope.Scope_Sequence;
                this.parentSeq = scope.Parent_Scope_Sequence;
                this.name = scope.Scope_Name is { Length: > 0 } name ? PrivobexLib.UTF8Encoding.GetString(name) : null;
                this.start = scope.Start_Date;
                this.end = scope.End_Date ?? DateTime.UtcNow;
                this.imgCssClass = scope.End_Date == null ? "executing" : LevelCssClass(scope.HighestLogEntry_Level);

                var loaded = entries.OrderBy(e => e.seq).ToList();
                bool forced = forcedExpandedScopes.Contains(scope.Scope_Sequence);
                this.entries = forced || loaded.Count > 0 ? loaded : null;
                this.initiallyCollapsed = this.entries == null;
            }

            public int seq { get; }
            public int? parentSeq { get; }
            public string? name { get; }
            public DateTime start { get; }
            public DateTime end { get; }
            public string imgCssClass { get; }
            public bool initiallyCollapsed { get; }
            public IReadOnlyList<ScopedExecutionLogEntryData>? entries { get; }
        }

        /// <summary>
        /// The scopes arranged as a tree under a root without data, whose children are the scopes without a parent,
        /// each level in sequence order.
        /// </summary>
        public sealed class LogTree
        {
            public LogTree(ILookup<int?, ScopedExecutionLogData> scopesByParent)
            {
                this.root = new(null, scopesByParent[null].OrderBy(s => s.seq).Select(Build).ToList());

                LogTreeNode Build(ScopedExecutionLogData data) => new(data, scopesByParent[data.seq].OrderBy(s => s.seq).Select(Build).ToList());
            }

            public LogTreeNode root { get; }

            public sealed class LogTreeNode(ScopedExecutionLogData data, IReadOnlyList<LogTreeNode> children)
            {
                public ScopedExecutionLogData data { get; } = data;
                public IReadOnlyList<LogTreeNode> children { get; } = children;
            }
        }
    }
}
