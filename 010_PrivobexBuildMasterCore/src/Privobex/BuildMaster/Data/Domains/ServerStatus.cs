/*
 * Five-letter server status codes with their display names, listed in the order GetValues returns
 * them.
 */
namespace Privobex.BuildMaster.Data.Domains
{
    /// <summary>
    /// ServerStatus_Code: the five-letter status the service records for a server.
    /// </summary>
    public static class ServerStatus
    {
        public const string Ready = "READY";
        public const string Executing = "EXECU";
        public const string CheckingStatus = "CHKST";
        public const string Updating = "UPDAT";
        public const string Locked = "LOCKD";
        public const string Outdated = "OUTDT";
        public const string Error = "ERROR";
        public const string Unknown = "UNKWN";

        /// <summary>
        /// Each code maps to a readable name, for example CHKST to "Checking Status" and OUTDT to
        /// "Outdated".
        /// </summary>
        private static readonly DomainValues values = new(
            (Ready, "Ready"),
            (Executing, "Executing"),
            (CheckingStatus, "Checking Status"),
            (Updating, "Updating"),
            (Locked, "Locked"),
            (Outdated, "Outdated"),
            (Error, "Error"),
            (Unknown, "Unknown")
        );

        public static string[] GetValues() => values.GetValues();
        /// <summary>
        /// Matching ignores case, so "ready" gives "Ready". A code not in the list comes back
        /// unchanged.
        /// </summary>
        public static string GetName(string value) => values.GetName(value);
    }
}
