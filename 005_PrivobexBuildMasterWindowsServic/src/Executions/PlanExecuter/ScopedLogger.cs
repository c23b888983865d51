/*
 * Ties a named execution scope to a log sink that writes into a ScopedExecutionLog. BeginScope
 * opens that log as a child of the parent's log, or of the executer's root log at the top level.
 * Messages logged while Scope is null, before BeginScope or after EndScope, are dropped. The
 * optional initial messages are written once, when the scope first begins.
 */
using System.Collections.Generic;
using Privobex.BuildMaster.Execution;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter;

internal sealed class ScopedLogger(OtterScriptExecuter executer, ScopeIdentifier current, ActiveNamedScope parent, IEnumerable<IMessage> initialMessages = null) : ActiveNamedScope(current, parent), ILogSink
{
    private IEnumerable<IMessage> initialMessages = initialMessages;

    public ScopedExecutionLog Scope { get; private set; }

    public void Log(IMessage message) => this.Scope?.Log(message);
    public override void Log(Privobex.ExecutionEngine.LogLevel level, string message) => ((ILogSink)this).Log(level, message);
    public override void BeginScope()
    {
        // The parent must be a ScopedLogger or null; any other scope type throws
        // InvalidCastException here.
        ScopedLogger parent = (ScopedLogger)this.Parent;
        if (parent != null)
            this.Scope = parent.Scope.CreateChildScope(this.Current.LocalName);
        else
            this.Scope = executer.RootExecutionLog.CreateChildScope(this.Current.LocalName);

        if (this.initialMessages != null)
        {
            this.Scope.Log(this.initialMessages);
            this.initialMessages = null;
        }
    }
    /// <summary>
    /// A top-level scope's log is neither disposed nor cleared, so it keeps accepting messages
    /// after EndScope.
    /// </summary>
    public override void EndScope()
    {
        if (this.Parent != null)
        {
            this.Scope?.Dispose();
            this.Scope = null;
        }
    }
}
