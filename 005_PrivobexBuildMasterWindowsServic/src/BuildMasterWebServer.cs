/*
 * Runs the web application inside a Windows service. OnStart launches Program.RunAsync on a
 * thread-pool task with a fresh cancellation source, and OnStop cancels that task and waits for
 * it. One shared instance is exposed through Instance, and the static getters return the same
 * strings as the overridden properties. OnStop depends on the source that OnStart creates.
 */
using Privobex.WindowsServices;

namespace Privobex.BuildMaster.Windows.ServiceApplication;

internal sealed class BuildMasterWebServer : PrivobexService
{
    public static BuildMasterWebServer Instance { get; } = new BuildMasterWebServer();

    private System.Threading.Tasks.Task webTask;
    private System.Threading.CancellationTokenSource cts;

    private BuildMasterWebServer() { }

    public override string Name => "INEDOBMWEBSRV";

    public override string FriendlyName => "BuildMaster Web Server";

    public override string Description => "Hosts the BuildMaster web application.";

    public static string GetServiceName()
    {
        return "INEDOBMWEBSRV";
    }

    public static string GetFriendlyServiceName()
    {
        return "BuildMaster Web Server";
    }

    public static string GetServiceDescription()
    {
        return "Hosts the BuildMaster web application.";
    }

    protected override void OnStart()
    {
        cts = new System.Threading.CancellationTokenSource();
        // Task.Run lets OnStart return without waiting for the web application, which keeps
        // running until the token is cancelled.
        webTask = System.Threading.Tasks.Task.Run(() => Privobex.BuildMaster.Web.WebApplication.Program.RunAsync(System.Array.Empty<string>(), cts.Token));
    }

    protected override void OnStop()
    {
        // Without this check, stopping a service that was never started, or stopping it a second
        // time, would fail instead of doing nothing.
        if (webTask != null)
        {
            cts.Cancel();
            // Wait rethrows a cancellation or failure as an AggregateException, and discarding it
            // lets the stop finish and dispose the source.
            try { webTask.Wait(); } catch { }
            cts.Dispose();
            webTask = null;
        }
    }
}
