// Stands in for the IIS operations of the Windows extension, which the Deploy IIS Site script template writes, with the
// properties it gives them: plain stand-ins, as these machines have no IIS.
using System.ComponentModel;
using System.Security;
using Privobex.Extensibility;

namespace ExtensionStandIn.Windows;

public abstract class IisStandInOperation : HostStandInOperation
{
    protected override string Host => "IIS";
}

[ScriptAlias("Stop-AppPool")]
[ScriptNamespace("IIS")]
[Description("Stops an IIS application pool.")]
public sealed class StopAppPoolOperation : IisStandInOperation
{
    public string Name { get; set; }
}

[ScriptAlias("Start-AppPool")]
[ScriptNamespace("IIS")]
[Description("Starts an IIS application pool.")]
public sealed class StartAppPoolOperation : IisStandInOperation
{
    public string Name { get; set; }
}

[ScriptAlias("Ensure-AppPool")]
[ScriptNamespace("IIS")]
[Description("Creates or updates an IIS application pool.")]
public sealed class EnsureAppPoolOperation : IisStandInOperation
{
    public string Name { get; set; }
    public string Runtime { get; set; }
    public string Pipeline { get; set; }
    public string Enable32BitAppOnWin64 { get; set; }
    public string IdentityType { get; set; }
    public string UserName { get; set; }
    public SecureString Password { get; set; }
}

[ScriptAlias("Ensure-Site")]
[ScriptNamespace("IIS")]
[Description("Creates or updates an IIS site and its first binding.")]
public sealed class EnsureSiteOperation : IisStandInOperation
{
    public string Name { get; set; }
    public string AppPool { get; set; }
    public string Path { get; set; }
    public string BindingHostName { get; set; }
    public string BindingPort { get; set; }
    public string BindingProtocol { get; set; }
    public string BindingAddress { get; set; }
    // the names that the template writes
    public string BindingCertficiate { get; set; }
    public string BindingCertificateStoreLocation { get; set; }
    public string BindingCertificateHash { get; set; }
    public string BindingRequireSNI { get; set; }
    public string BindingCertificateStore { get; set; }
}

[ScriptAlias("Ensure-SiteBinding")]
[ScriptNamespace("IIS")]
[Description("Creates or updates a binding of an IIS site.")]
public sealed class EnsureSiteBindingOperation : IisStandInOperation
{
    public string Site { get; set; }
    public string HostName { get; set; }
    public string Port { get; set; }
    public string Protocol { get; set; }
    public string Address { get; set; }
    // the name that the template writes
    public string Certficiate { get; set; }
    public string CertificateStoreLocation { get; set; }
    public string CertificateHash { get; set; }
    public string RequireSNI { get; set; }
    public string CertificateStore { get; set; }
}

[ScriptAlias("Ensure-Application")]
[ScriptNamespace("IIS")]
[Description("Creates or updates an application of an IIS site.")]
public sealed class EnsureApplicationOperation : IisStandInOperation
{
    public string Name { get; set; }
    public string Site { get; set; }
    public string AppPool { get; set; }
    public string PhysicalPath { get; set; }
}

[ScriptAlias("Ensure-VirtualDirectory")]
[ScriptNamespace("IIS")]
[Description("Creates or updates a virtual directory of an IIS site.")]
public sealed class EnsureVirtualDirectoryOperation : IisStandInOperation
{
    public string Name { get; set; }
    public string Site { get; set; }
    public string PhysicalPath { get; set; }
}
