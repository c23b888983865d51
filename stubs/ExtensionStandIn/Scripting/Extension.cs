// Stands in for the built-in Scripting extension: its script namespace and description. It offers the shell script language
// (.sh assets, called with SHCall and run by bash).
using System.Reflection;
using Privobex.Extensibility;

[assembly: ScriptNamespace("Scripting")]
[assembly: AssemblyDescription("Script languages: shell scripts run by bash (a stand-in).")]
