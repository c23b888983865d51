/*
 * Runs the web application as a generic-host background service, passing the host's stopping token
 * straight to RunAsync so the application ends when the host stops. The name, friendly name and
 * description are static, so they can be read without an instance.
 */
using Microsoft.Extensions.Hosting;

namespace Privobex.BuildMaster.Windows.ServiceApplication;

internal sealed class BuildMasterWebService : BackgroundService
{
    private const string DefaultServiceName = "INEDOBMWEBSVC";

    public static string Name => DefaultServiceName;

    public static string FriendlyName => "BuildMaster Web Service";

    public static string Description => "The BuildMaster web service.";

    protected override System.Threading.Tasks.Task ExecuteAsync(System.Threading.CancellationToken stoppingToken)
        => Privobex.BuildMaster.Web.WebApplication.Program.RunAsync(System.Array.Empty<string>(), stoppingToken);
}
