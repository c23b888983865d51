/*
 * Unit-test result letters P, F and I, with display names. GetName ignores case and returns an
 * unknown letter as it is.
 */
namespace Privobex.BuildMaster.Data.Domains
{
    /// <summary>
    /// TestStatus_Code: a unit test's result.
    /// </summary>
    public static class TestStatusCodes
    {
        public const string Pass = "P";
        public const string Fail = "F";
        public const string Inconclusive = "I";

        private static readonly DomainValues values = new((Pass, "Passed"), (Fail, "Failed"), (Inconclusive, "Inconclusive"));

        public static string[] GetValues() => values.GetValues();
        public static string GetName(string value) => values.GetName(value);
    }
}
