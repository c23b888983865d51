using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Diagnostics;
using Privobex.Extensibility.ResourceMonitors;
using Privobex.Extensibility.SecureResources;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.ResourceMonitors
{
    /// <summary>
    /// A resource monitor as stored (ResourceMonitors), read into its parts: the monitor, the secure
    /// resource it watches, and the trigger that acts on what it finds.
    /// </summary>
    public sealed class ResourceMonitorModel
    {
        private ResourceMonitorModel(ResourceMonitors_Extended info, ResourceMonitor monitor, ResourceMonitorTrigger trigger, SecureResources resourceInfo, IReadOnlyDictionary<string, ResourceMonitorState> states)
        {
            this.MonitorInfo = info;
            this.Monitor = monitor;
            this.Trigger = trigger;
            this.ResourceInfo = resourceInfo;
            this.States = states;
        }

        public ResourceMonitors_Extended MonitorInfo { get; }
        public ResourceMonitor Monitor { get; }
        public ResourceMonitorTrigger Trigger { get; }
        /// <summary>The watched secure resource's row; null when the monitor watches none.</summary>
        public SecureResources ResourceInfo { get; }
        /// <summary>The watched secure resource; null when there is none or it does not read.</summary>
        public SecureResource Resource => this.ResourceInfo?.Resource;
        public string MonitorTypeDisplayName => this.Monitor.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.Monitor.GetType().Name;
        /// <summary>The state of each scope (branch, CI scope…) as recorded on the monitor's last run, by scope name.</summary>
        public IReadOnlyDictionary<string, ResourceMonitorState> States { get; }
        /// <summary>What the recorded states are, by the display name of their type ("GitBranch" for GitBranchState); "State" when none is recorded.</summary>
        public string StateTypeDisplayName
        {
            get
            {
                var type = this.States.Values.FirstOrDefault()?.GetType();
                return type == null ? "State" : type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? (type.Name.EndsWith("State", StringComparison.Ordinal) && type.Name.Length > 5 ? type.Name[..^5] : type.Name);
            }
        }
        /// <summary>The monitor with this id; throws when there is none or it does not read.</summary>
        public static ResourceMonitorModel Create(int resourceMonitorId)
        {
            var (monitors, states) = DB.ResourceMonitors_GetResourceMonitors();
            var info = monitors.FirstOrDefault(m => m.ResourceMonitor_Id == resourceMonitorId)
                ?? throw new ArgumentException($"Resource monitor {resourceMonitorId} was not found.", nameof(resourceMonitorId));
            return Read(info, states.Where(s => s.ResourceMonitor_Id == resourceMonitorId));
        }

        /// <summary>The monitor, or null (with the reason logged) when its configuration does not read.</summary>
        public static ResourceMonitorModel TryCreate(ResourceMonitors_Extended info, IEnumerable<ResourceMonitorStates> states, ILogSink log)
        {
            ArgumentNullException.ThrowIfNull(info);
            try
            {
                return Read(info, states);
            }
            catch (Exception ex)
            {
                log?.Log(new LogMessageEventArgs(MessageLevel.Error, $"Resource monitor {info.ResourceMonitor_Id} could not be read: {ex.Message}"));
                return null;
            }
        }

        /// <summary>The monitors that read, of a secure resource and/or an application, or all of them.</summary>
        public static IReadOnlyList<ResourceMonitorModel> GetResourceMonitors(int? secureResourceId = null, int? applicationId = null)
        {
            var (monitors, states) = DB.ResourceMonitors_GetResourceMonitors(applicationId, secureResourceId);
            var byMonitor = states.ToLookup(s => s.ResourceMonitor_Id);
            return monitors.Select(m => TryCreate(m, byMonitor[m.ResourceMonitor_Id], null)).Where(m => m != null).ToList();
        }

        private static ResourceMonitorModel Read(ResourceMonitors_Extended info, IEnumerable<ResourceMonitorStates> states)
        {
            var monitor = Persistence.DeserializeFromPersistedObjectXml<ResourceMonitor>(info.ResourceMonitor_Configuration, true)
                ?? throw new InvalidOperationException("The monitor has no configuration.");
            var trigger = Persistence.DeserializeFromPersistedObjectXml<ResourceMonitorTrigger>(info.Trigger_Configuration, true) ?? new ResourceMonitorTrigger();
            var resourceInfo = info.SecureResource_Id is int resourceId ? DB.SecureResources_GetSecureResource(resourceId) : null;
            // A state that no longer reads counts as not recorded, so the scope is treated as new.
            var recorded = new Dictionary<string, ResourceMonitorState>();
            foreach (var state in states ?? [])
            {
                if (Persistence.TryDeserializeFromPersistedObjectXml<ResourceMonitorState>(state.State_Configuration, out var value, true))
                    recorded[state.State_Name ?? string.Empty] = value;
            }

            return new ResourceMonitorModel(info, monitor, trigger, resourceInfo, recorded);
        }
    }
}
