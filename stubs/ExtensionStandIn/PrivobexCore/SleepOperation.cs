// Stands in for the Sleep operation of the PrivobexCore extension, which the scripts that a new application starts with
// write (Sleep Seconds: 3): it waits that long, or until the execution is canceled.
using System.ComponentModel;
using Privobex.Diagnostics;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;

namespace ExtensionStandIn.PrivobexCore;

[ScriptAlias("Sleep")]
[DisplayName("Sleep")]
[Description("Waits for a number of seconds.")]
[DefaultProperty(nameof(Seconds))]
public sealed class SleepOperation : Operation, IExecutingOperation
{
    [Required]
    public int Seconds { get; set; }

    public async Task ExecuteAsync(IOperationExecutionContext context)
    {
        this.LogDebug($"Sleeping {this.Seconds} second(s)...");
        await Task.Delay(TimeSpan.FromSeconds(Math.Max(this.Seconds, 0)), context.ExecuterContext?.CancellationToken ?? default).ConfigureAwait(false);
    }

    public ExecutingOperationProgress GetProgress() => null;
}
