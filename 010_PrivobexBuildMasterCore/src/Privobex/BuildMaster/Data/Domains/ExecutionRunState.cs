/*
 * Execution run-state letters P, X and C, with display names. GetName returns an unknown letter as
 * it is.
 */
namespace Privobex.BuildMaster.Data.Domains
{
    /// <summary>
    /// ExecutionRunState_Code: where an execution is in its run.
    /// </summary>
    public static class ExecutionRunState
    {
        public const string Pending = "P";
        public const string Executing = "X";
        public const string Completed = "C";

        private static readonly DomainValues values = new((Pending, "Pending"), (Executing, "Executing"), (Completed, "Completed"));

        public static string[] GetValues() => values.GetValues();
        /// <summary>
        /// Matching ignores case, so "x" gives "Executing".
        /// </summary>
        public static string GetName(string value) => values.GetName(value);
    }
}
