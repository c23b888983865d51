/*
 * String identifiers for predicate kinds in the script editor: three logical groups and four value
 * tests. Each value is spelled exactly like its constant.
 */
namespace Privobex.BuildMaster.Web.WebApplication.Pages.OtterScriptEditor
{
    public static class OsvePredicateType
    {
        public const string AndGroup = "AndGroup";
        public const string NandGroup = "NandGroup";
        public const string OrGroup = "OrGroup";
        public const string ValuesEqual = "ValuesEqual";
        public const string ValuesNotEqual = "ValuesNotEqual";
        public const string ValueIsTrue = "ValueIsTrue";
        public const string ValueIsFalse = "ValueIsFalse";
    }
}
