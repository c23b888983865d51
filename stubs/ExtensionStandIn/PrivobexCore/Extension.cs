// Stands in for the built-in PrivobexCore extension: its script namespace and description. Its operations take unqualified
// names in scripts (Sleep, Send-Email); the others name their own namespace (Git::, DotNet::, Azure::...).
using System.Reflection;
using Privobex.Extensibility;

[assembly: ScriptNamespace("PrivobexCore", true)]
[assembly: AssemblyDescription("General operations: mail, source control, builds, packages and templates (a stand-in).")]
