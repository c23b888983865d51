/*
 * String identifiers for the script editor's element kinds: thirteen ending in Statement, then
 * NamedTemplate, then four ending in Block. Each value is spelled exactly like its constant, so
 * the C# name and the string form are the same text wherever either is used.
 */
namespace Privobex.BuildMaster.Web.WebApplication.Pages.OtterScriptEditor
{
    public static class OsveStatementType
    {
        public const string ActionStatement = "ActionStatement";
        public const string AssignVariableStatement = "AssignVariableStatement";
        public const string AwaitStatement = "AwaitStatement";
        public const string CallTemplateStatement = "CallTemplateStatement";
        public const string ErrorStatement = "ErrorStatement";
        public const string FailStatement = "FailStatement";
        public const string ThrowStatement = "ThrowStatement";
        public const string WarnStatement = "WarnStatement";
        public const string NormalStatement = "NormalStatement";
        public const string LogStatement = "LogStatement";
        public const string BreakStatement = "BreakStatement";
        public const string ContinueStatement = "ContinueStatement";
        public const string ReturnStatement = "ReturnStatement";
        public const string NamedTemplate = "NamedTemplate";
        public const string GeneralBlock = "GeneralBlock";
        public const string TryCatchBlock = "TryCatchBlock";
        public const string ForEachBlock = "ForEachBlock";
        public const string IfElseBlock = "IfElseBlock";
    }
}
