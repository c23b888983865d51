using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster;

namespace BuildMaster.Tests.Maintenance;

internal static class Runner
{
    /// <summary>One run of the runner's job, as its manager's loop makes it, without the loop's timer.</summary>
    public static Task RunOnceAsync(this TaskRunner runner) =>
        (Task)typeof(TaskRunner).GetMethod("RunAsync", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(runner, [null, CancellationToken.None])!;
}
