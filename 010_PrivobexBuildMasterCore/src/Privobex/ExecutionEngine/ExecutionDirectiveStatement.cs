using System;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.ExecutionEngine;

/// <summary>
/// How a "with" block runs.
/// <code>with async = token, retry = 3, timeout = 60, lock = !name, isolation = true { ... }</code>
/// </summary>
public sealed class ExecutionDirective
{
    /// <summary>The block runs in the background; "await" waits for it.</summary>
    public bool Asynchronous { get; set; }
    public string AsyncToken { get; set; }
    /// <summary>How many more times a failed block runs.</summary>
    public int RetryCount { get; set; }
    /// <summary>Seconds after which the block is canceled and fails.</summary>
    public int? Timeout { get; set; }
    /// <summary>The block runs while no other block holds the same lock; a token starting with
    /// "!" is held across all runs.</summary>
    public bool Exclusive { get; set; }
    public string ExclusiveToken { get; set; }
    /// <summary>Directives that the host reads (isolation, credentials).</summary>
    public IDictionary<string, string> Others { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// A block run with an <see cref="ExecutionDirective"/>.
/// </summary>
public sealed class ExecutionDirectiveStatement : Statement
{
    public ExecutionDirectiveStatement(ScopedStatementBlock body, ExecutionDirective directive)
    {
        this.Body = (body ?? new ScopedStatementBlock()).Adopt(this);
        this.Directive = directive ?? new ExecutionDirective();
    }

    public ScopedStatementBlock Body { get; }
    public ExecutionDirective Directive { get; }
    public bool Exclusive => this.Directive.Exclusive;
    public string ExclusiveToken => this.Directive.ExclusiveToken;

    public bool Isolation() => this.Directive.Others.TryGetValue("isolation", out var v) && bool.TryParse(v, out var b) && b;
    public string Credentials() => this.Directive.Others.TryGetValue("credentials", out var v) ? v : null;

    public override void Write(ScriptWriter writer)
    {
        var d = this.Directive;
        var parts = new List<string>();
        if (d.Asynchronous)
            parts.Add(d.AsyncToken == null ? "async" : "async = " + d.AsyncToken);
        if (d.RetryCount > 0)
            parts.Add("retry = " + d.RetryCount);
        if (d.Timeout != null)
            parts.Add("timeout = " + d.Timeout);
        if (d.Exclusive)
            parts.Add(d.ExclusiveToken == null ? "lock" : "lock = " + d.ExclusiveToken);
        parts.AddRange(d.Others.Select(o => o.Key + " = " + ScriptWriter.FormatValue(o.Value)));

        writer.WriteLine("with " + string.Join(", ", parts));
        writer.WriteBlock(this.Body);
    }
}
