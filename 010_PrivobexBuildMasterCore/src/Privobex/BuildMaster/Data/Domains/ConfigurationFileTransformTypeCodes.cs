namespace Privobex.BuildMaster.Data.Domains
{
    /// <summary>
    /// TransformType_Code: how a template instance of a configuration file is applied to the
    /// instances made from it (no code means no templating).
    /// </summary>
    public static class ConfigurationFileTransformTypeCodes
    {
        public const string Text = "T";
        public const string KeyValuePairs = "K";

        private static readonly DomainValues values = new((Text, "Text replacement"), (KeyValuePairs, "Key/value pairs"));

        public static string[] GetValues() => values.GetValues();
        public static string GetName(string value) => values.GetName(value);
    }
}
