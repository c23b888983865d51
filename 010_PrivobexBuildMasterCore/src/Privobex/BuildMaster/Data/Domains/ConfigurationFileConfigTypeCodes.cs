namespace Privobex.BuildMaster.Data.Domains
{
    /// <summary>
    /// ConfigType_Code of a configuration file (null for a classic file).
    /// </summary>
    public static class ConfigurationFileConfigTypeCodes
    {
        public const string KeyValuePairs = "K";
        public const string Docker = "D";

        private static readonly DomainValues values = new((KeyValuePairs, "Key/Value"), (Docker, "Docker"));

        public static string[] GetValues() => values.GetValues();
        public static string GetName(string value) => values.GetName(value);
    }
}
