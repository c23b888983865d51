// Stands in for the built-in Windows extension: its script namespace and description. Its operations: IIS::*, Windows::Stop-Service
// and Start-Service (plain stand-ins: no IIS or Windows service control here), PSExec and PSCall (failing with the reason, as there is no PowerShell host).
using System.Reflection;
using Privobex.Extensibility;

[assembly: ScriptNamespace("Windows")]
[assembly: AssemblyDescription("Windows: IIS, Windows services and PowerShell (a stand-in).")]
