namespace Privobex.BuildMaster.Data.TableTypes
{
    /// <summary>A resource monitor's state of one scope, as passed to ResourceMonitors_UpdateStates.</summary>
    public sealed class ResourceMonitorStateData
    {
        public string Scope_Name { get; set; }
        public string ResourceMonitorState_Configuration { get; set; }
    }
}
