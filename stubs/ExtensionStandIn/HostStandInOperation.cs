// Stands in for the operations of the PrivobexCore and Windows extensions on hosts that these machines lack (Azure, Docker, the
// package server; IIS, Windows service control), compiled into both:
// each says what it was asked to do, and where, and succeeds without doing it.
using System.Reflection;
using System.Security;
using Privobex.Diagnostics;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;

namespace ExtensionStandIn;

/// <summary>An operation on a host that this machine lacks: it logs its name and the values it was given, and changes nothing.</summary>
public abstract class HostStandInOperation : Operation, IExecutingOperation
{
    /// <summary>What would do the work (Azure, IIS...).</summary>
    protected abstract string Host { get; }

    public virtual Task ExecuteAsync(IOperationExecutionContext context)
    {
        var type = this.GetType();
        var values = from p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                     let value = p.GetValue(this)
                     where value is not null and not ""
                     select p.Name + ": " + (value is SecureString ? "(given)" : value);
        this.LogInformation($"{ScriptNamespaceAttribute.GetScriptNamespace(type)}::{ScriptAliasAttribute.GetPreferredScriptAlias(type)?.Alias} ({string.Join(", ", values)}) "
            + $"in {context.WorkingDirectory}: this machine has no {this.Host}, so the stand-in changed nothing.");
        return Task.CompletedTask;
    }

    public ExecutingOperationProgress GetProgress() => null;
}
