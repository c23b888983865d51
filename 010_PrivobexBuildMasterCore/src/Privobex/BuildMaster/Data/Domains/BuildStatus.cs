using System;

namespace Privobex.BuildMaster.Data.Domains
{
    /// <summary>
    /// BuildStatus_Name: a build's status, stored by name.
    /// </summary>
    public static class BuildStatus
    {
        public const string Active = "Active";
        public const string Deployed = "Deployed";
        public const string Rejected = "Rejected";

        private static readonly DomainValues values = new((Active, Active), (Deployed, Deployed), (Rejected, Rejected));

        public static string[] GetValues() => values.GetValues();
        public static string[] ToArray() => values.GetValues();
        public static string GetName(string value) => values.GetName(value);

        /// <summary>
        /// Throws <see cref="ArgumentException"/> unless <paramref name="value"/> is a build status or empty (no status chosen).
        /// </summary>
        public static void Validate(string value)
        {
            if (!string.IsNullOrEmpty(value) && !values.Contains(value))
                throw new ArgumentException($"\"{value}\" is not a valid build status.", nameof(value));
        }
    }
}
