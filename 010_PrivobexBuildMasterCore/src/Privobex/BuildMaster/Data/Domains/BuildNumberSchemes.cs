using System;

namespace Privobex.BuildMaster.Data.Domains
{
    /// <summary>
    /// BuildNumber_Scheme_Name: how an application numbers its builds (the schemes the application settings pages offer).
    /// </summary>
    public static class BuildNumberSchemes
    {
        /// <summary>Sequential per release.</summary>
        public const string Sequential = "Sequential";
        /// <summary>Sequential per application.</summary>
        public const string Unique = "Unique";
        public const string DateTimeBased = "DateTimeBased";

        private static readonly DomainValues values = new((Sequential, Sequential), (Unique, Unique), (DateTimeBased, DateTimeBased));

        public static string[] GetValues() => values.GetValues();

        /// <summary>Throws when <paramref name="value"/> is not one of the schemes.</summary>
        public static void Validate(string value)
        {
            if (!values.Contains(value))
                throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown build number scheme.");
        }
    }
}
