/*
 * Holds one named state of a resource monitor, with that state's configuration kept as text.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "ResourceMonitorStates".</summary>
    public sealed partial class ResourceMonitorStates
    {
        public int ResourceMonitor_Id { get; set; }
        public string State_Name { get; set; }
        public string State_Configuration { get; set; }
    }
}
