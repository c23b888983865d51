// Stands in for the Windows service operations of the Windows extension, which the Deploy Windows Service script template
// writes: plain stand-ins, as these machines have no Windows service control.
using System.ComponentModel;
using Privobex.Extensibility;

namespace ExtensionStandIn.Windows;

public abstract class ServiceStandInOperation : HostStandInOperation
{
    protected override string Host => "Windows service control";
}

[ScriptAlias("Stop-Service")]
[Description("Stops a Windows service.")]
public sealed class StopServiceOperation : ServiceStandInOperation
{
    public string Name { get; set; }
}

[ScriptAlias("Start-Service")]
[Description("Starts a Windows service.")]
public sealed class StartServiceOperation : ServiceStandInOperation
{
    public string Name { get; set; }
}
