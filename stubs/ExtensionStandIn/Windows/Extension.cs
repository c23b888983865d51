// Stands in for the built-in Windows extension: its script namespace and description. Its operations, IIS::* and
// Windows::Stop-Service and Start-Service, are plain stand-ins: these machines have no IIS and no Windows service control.
using System.Reflection;
using Privobex.Extensibility;

[assembly: ScriptNamespace("Windows")]
[assembly: AssemblyDescription("Windows: IIS and Windows services (a stand-in).")]
