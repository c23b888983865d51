namespace Privobex.BuildMaster.Data.Domains
{
    /// <summary>
    /// ExecutionStatus_Code: how an execution ended (null while it runs).
    /// </summary>
    public static class ExecutionStatus
    {
        public const string Normal = "S";
        public const string Warning = "W";
        public const string Error = "E";

        private static readonly DomainValues values = new((Normal, "Success"), (Warning, "Warning"), (Error, "Error"));

        public static string[] GetValues() => values.GetValues();
        public static string GetName(string value) => values.GetName(value);
    }
}
