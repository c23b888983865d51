using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Diagnostics;

public static class ProcessExtensions
{
    private static readonly ConditionalWeakTable<Process, Task> readers = new();

    /// <summary>
    /// Passes each line of the process's redirected output and error to the handlers and waits for
    /// it to exit and its output to end. Cancelling stops the wait, not the process or the reading,
    /// so the call can be made again on the same process.
    /// </summary>
    public static async Task SafeWaitForExitAsync(this Process process, Action<string> output, Action<string> error, CancellationToken cancellationToken = default)
    {
        Task reading;
        lock (readers)
        {
            if (!readers.TryGetValue(process, out reading))
            {
                reading = Task.WhenAll(ReadLinesAsync(process.StandardOutput, output), ReadLinesAsync(process.StandardError, error));
                readers.Add(process, reading);
            }
        }

        await process.WaitForExitAsync(cancellationToken);
        await reading.WaitAsync(cancellationToken);
    }

    private static async Task ReadLinesAsync(StreamReader reader, Action<string> handle)
    {
        string line;
        while ((line = await reader.ReadLineAsync()) is not null)
            handle?.Invoke(line);
    }
}
