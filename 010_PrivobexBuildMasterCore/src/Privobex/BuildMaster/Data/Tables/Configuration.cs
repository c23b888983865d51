namespace Privobex.BuildMaster.Data.Tables;

/// <summary>
/// A row of the configuration table: one setting's key and its value as text.
/// </summary>
public sealed class Configuration
{
    public string Key_Name { get; set; }
    public string Value_Text { get; set; }
}
