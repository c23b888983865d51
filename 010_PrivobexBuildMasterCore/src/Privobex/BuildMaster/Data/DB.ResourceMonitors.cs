/*
 * Reads, saves and deletes resource monitors, and records each monitor run's states, through named
 * database procedures. The static DB members only forward to Context.Default, and the Context
 * methods pass their arguments to each procedure by position. The read returns two result sets,
 * monitors and then states, which are read in that order into an Outputs object that can be
 * deconstructed. The state update serializes the states into a JSON array before sending them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Data.TableTypes;
using Privobex.Data;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static Outputs.ResourceMonitors_GetResourceMonitors ResourceMonitors_GetResourceMonitors(int? applicationId = null, int? resourceId = null) => Context.Default.ResourceMonitors_GetResourceMonitors(applicationId, resourceId);
    /// <summary>
    /// Arguments go by position, so the wrapper and the Context method must list them in the same
    /// order. A null ResourceMonitor_Id creates a monitor.
    /// </summary>
    public static Task<int?> ResourceMonitors_CreateOrUpdateResourceMonitorAsync(string ResourceMonitor_Configuration, string Trigger_Configuration, int? Application_Id, int? SecureResource_Id, YNIndicator? Inactive_Indicator, int? ResourceMonitor_Id)
        => Context.Default.ResourceMonitors_CreateOrUpdateResourceMonitorAsync(ResourceMonitor_Configuration, Trigger_Configuration, Application_Id, SecureResource_Id, Inactive_Indicator, ResourceMonitor_Id);
    public static void ResourceMonitors_DeleteResourceMonitor(int? resourceMonitorId) => Context.Default.ResourceMonitors_DeleteResourceMonitor(resourceMonitorId);
    /// <summary>
    /// A null states sequence is sent as an empty JSON array, not as null, so the run still
    /// replaces the stored states.
    /// </summary>
    public static Task ResourceMonitors_UpdateStatesAsync(int? resourceMonitorId, IEnumerable<ResourceMonitorStateData> states, string errorMessage, string errorStack)
        => Context.Default.ResourceMonitors_UpdateStatesAsync(resourceMonitorId, states, errorMessage, errorStack);

    partial class Outputs
    {
        /// <summary>The monitors and the states they stored.</summary>
        public sealed class ResourceMonitors_GetResourceMonitors
        {
            /// <summary>
            /// The states come as a separate flat list and are not nested under their monitors.
            /// </summary>
            public List<ResourceMonitors_Extended> ResourceMonitors_Extended { get; init; }
            public List<ResourceMonitorStates> ResourceMonitorStates { get; init; }

            /// <summary>
            /// Lets callers write var (monitors, states) =
            /// DB.ResourceMonitors_GetResourceMonitors(); the out parameters follow the order of
            /// the two properties.
            /// </summary>
            public void Deconstruct(out List<ResourceMonitors_Extended> resourceMonitors, out List<ResourceMonitorStates> resourceMonitorStates)
            {
                resourceMonitors = this.ResourceMonitors_Extended;
                resourceMonitorStates = this.ResourceMonitorStates;
            }
        }
    }

    partial class Context
    {
        /// <summary>All monitors, or those of an application or of a secure resource.</summary>
        public Outputs.ResourceMonitors_GetResourceMonitors ResourceMonitors_GetResourceMonitors(int? applicationId = null, int? resourceId = null)
        {
            // Both filters are passed as given, and a null filter is sent as null.
            var sets = this.Sets("ResourceMonitors_GetResourceMonitors", applicationId, resourceId);
            // The result sets are read in sequence, so the monitors must be read before the
            // states. Swapping the two Read calls would map each set to the wrong row type.
            return new Outputs.ResourceMonitors_GetResourceMonitors
            {
                ResourceMonitors_Extended = sets.Read<ResourceMonitors_Extended>().ToList(),
                ResourceMonitorStates = sets.Read<ResourceMonitorStates>().ToList()
            };
        }

        /// <summary>A new monitor when no id is given; returns its id.</summary>
        public Task<int?> ResourceMonitors_CreateOrUpdateResourceMonitorAsync(string ResourceMonitor_Configuration, string Trigger_Configuration, int? Application_Id, int? SecureResource_Id, YNIndicator? Inactive_Indicator, int? ResourceMonitor_Id)
            => this.ScalarAsync<int?>("ResourceMonitors_CreateOrUpdateResourceMonitor", ResourceMonitor_Configuration, Trigger_Configuration, Application_Id, SecureResource_Id, Inactive_Indicator, ResourceMonitor_Id);
        /// <summary>
        /// This is the synchronous form. It returns only after the delete call finishes, unlike the
        /// Task-returning methods beside it.
        /// </summary>
        public void ResourceMonitors_DeleteResourceMonitor(int? resourceMonitorId) => this.Call("ResourceMonitors_DeleteResourceMonitor", resourceMonitorId);

        /// <summary>Records a run: these states replace the stored ones, with the run's date and error (or none).</summary>
        public Task ResourceMonitors_UpdateStatesAsync(int? resourceMonitorId, IEnumerable<ResourceMonitorStateData> states, string errorMessage, string errorStack)
            => this.CallAsync("ResourceMonitors_UpdateStates", resourceMonitorId, JsonSerializer.Serialize(states ?? []), errorMessage, errorStack);
    }
}
