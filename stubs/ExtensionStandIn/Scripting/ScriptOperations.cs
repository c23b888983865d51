// Stands in for the operations of the Scripting extension that run programs and scripts on the server in context: Exec (a
// program), SHCall (a shell script asset, run by bash), PSExec and PSCall (PowerShell, run by PowerShell where the server
// has it; these machines have none, so they fail with the reason, as the PowerShell agent does).
using System.ComponentModel;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;

namespace ExtensionStandIn.Scripting;

[ScriptAlias("Exec")]
[DisplayName("Execute Process")]
[Description("Runs a program on the server in context.")]
public sealed class ExecOperation : Operation, IExecutingOperation
{
    [Required]
    public string FileName { get; set; }
    public string Arguments { get; set; }
    [Description("The directory it runs in; the working directory when not given.")]
    public string WorkingDirectory { get; set; }

    public Task ExecuteAsync(IOperationExecutionContext context) => ServerProcess.RunAsync(this, context, this.FileName, this.Arguments, context.ResolvePath(this.WorkingDirectory));

    public ExecutingOperationProgress GetProgress() => null;
}

[ScriptAlias("SHCall")]
[DisplayName("Call Shell Script")]
[Description("Runs a shell script asset with bash on the server in context.")]
[DefaultProperty(nameof(ScriptName))]
public sealed class SHCallOperation : Operation, IExecutingOperation
{
    [Required]
    public string ScriptName { get; set; }
    [Description("The arguments given to the script, as on a command line.")]
    public string Arguments { get; set; }

    public async Task ExecuteAsync(IOperationExecutionContext context)
    {
        var script = await ServerProcess.ReadScriptAssetAsync(context, this.ScriptName, ".sh").ConfigureAwait(false);
        await ServerProcess.RunScriptAsync(this, context, "bash", "{0}" + (string.IsNullOrEmpty(this.Arguments) ? string.Empty : " " + this.Arguments.Replace("{", "{{").Replace("}", "}}")), script, ".sh").ConfigureAwait(false);
    }

    public ExecutingOperationProgress GetProgress() => null;
}

[ScriptAlias("PSExec")]
[DisplayName("Execute PowerShell Script")]
[Description("Runs PowerShell text on the server in context.")]
public sealed class PSExecOperation : Operation, IExecutingOperation
{
    [Required]
    public string Text { get; set; }

    public Task ExecuteAsync(IOperationExecutionContext context) => PowerShell.RunAsync(this, context, this.Text, null);

    public ExecutingOperationProgress GetProgress() => null;
}

[ScriptAlias("PSCall")]
[DisplayName("Call PowerShell Script")]
[Description("Runs a PowerShell script asset on the server in context.")]
[DefaultProperty(nameof(ScriptName))]
public sealed class PSCallOperation : Operation, IExecutingOperation
{
    [Required]
    public string ScriptName { get; set; }
    [Description("The script's parameters, as a map of names to values.")]
    public IDictionary<string, string> Parameters { get; set; }

    public async Task ExecuteAsync(IOperationExecutionContext context)
    {
        var script = await ServerProcess.ReadScriptAssetAsync(context, this.ScriptName, ".ps1").ConfigureAwait(false);
        await PowerShell.RunAsync(this, context, script, this.Parameters).ConfigureAwait(false);
    }

    public ExecutingOperationProgress GetProgress() => null;
}

/// <summary>PowerShell of the server in context (pwsh; powershell on Windows), given a script file.</summary>
internal static class PowerShell
{
    public static async Task RunAsync(Operation operation, IOperationExecutionContext context, string script, IDictionary<string, string> parameters)
    {
        var windows = (await context.Agent.GetServiceAsync<Privobex.Agents.IFileOperationsExecuter>().ConfigureAwait(false)).DirectorySeparator == '\\';
        var arguments = string.Concat((parameters ?? new Dictionary<string, string>()).Select(p => $" -{p.Key} \"{p.Value.Replace("\"", "\\\"").Replace("{", "{{").Replace("}", "}}")}\""));
        await ServerProcess.RunScriptAsync(operation, context, windows ? "powershell" : "pwsh", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File {0}" + arguments, script, ".ps1").ConfigureAwait(false);
    }
}
