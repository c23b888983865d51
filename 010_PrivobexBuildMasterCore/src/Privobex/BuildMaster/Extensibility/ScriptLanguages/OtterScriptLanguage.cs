using Privobex.Extensibility.ScriptLanguages;

namespace Privobex.BuildMaster.Extensibility.ScriptLanguages
{
    /// <summary>
    /// OtterScript, the core's own script language (.otter files): run by the execution engine itself, so no
    /// operation calls it.
    /// </summary>
    public sealed class OtterScriptLanguage : ScriptLanguage
    {
        private static readonly ScriptLanguageInfo Info = new("OtterScript", ".otter", "otterscript", null);

        public override ScriptLanguageInfo LanguageInfo => Info;
    }
}
