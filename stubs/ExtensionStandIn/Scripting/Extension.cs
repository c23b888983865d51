// Stands in for the built-in Scripting extension: its description. It offers the script languages of script assets (shell
// scripts .sh, called with SHCall and run by bash; PowerShell scripts .ps1, called with PSCall) and the operations that run
// programs and scripts on the server in context (Exec, SHCall, PSExec, PSCall).
using System.Reflection;

[assembly: AssemblyDescription("Script languages and processes: shell scripts run by bash, PowerShell scripts, programs (a stand-in).")]
