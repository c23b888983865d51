/*
 * Release statuses stored by name, so each value is also its own display name. GetName matches
 * case-insensitively, so "active" gives "Active".
 */
namespace Privobex.BuildMaster.Data.Domains
{
    /// <summary>
    /// ReleaseStatus_Name: a release's status, stored by name.
    /// </summary>
    public static class ReleaseStatus
    {
        public const string Active = "Active";
        public const string Deployed = "Deployed";
        public const string Cancelled = "Cancelled";

        private static readonly DomainValues values = new((Active, Active), (Deployed, Deployed), (Cancelled, Cancelled));

        public static string[] GetValues() => values.GetValues();
        public static string GetName(string value) => values.GetName(value);
    }
}
