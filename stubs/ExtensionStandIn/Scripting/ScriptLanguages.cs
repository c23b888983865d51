// Stands in for the script languages of the Scripting extension: shell scripts (.sh) and PowerShell scripts (.ps1), the
// script assets that the scripts pages create and upload, called with SHCall and PSCall.
using Privobex.Extensibility.ScriptLanguages;

namespace ExtensionStandIn.Scripting;

/// <summary>Shell script assets (.sh): run by bash on the server in context through SHCall.</summary>
public sealed class ShellScriptLanguage : ScriptLanguage
{
    public override ScriptLanguageInfo LanguageInfo { get; } = new("Shell", ".sh", "shell", typeof(SHCallOperation));
}

/// <summary>PowerShell script assets (.ps1): run by PowerShell on the server in context through PSCall.</summary>
public sealed class PowerShellScriptLanguage : ScriptLanguage
{
    public override ScriptLanguageInfo LanguageInfo { get; } = new("PowerShell", ".ps1", "powershell", typeof(PSCallOperation));
}
