using System;
using Privobex.Extensibility.ResourceMonitors;
using Privobex.Web.Editors;

namespace Privobex.BuildMaster.Extensibility.ResourceMonitors
{
    /// <summary>The form for the properties of a resource monitor type.</summary>
    public class ResourceMonitorEditor : ExtensionEditor
    {
        protected ResourceMonitorEditor(Type monitorType) : base(monitorType)
        {
        }

        /// <summary>
        /// The editor for a monitor of <paramref name="monitorType"/> watching a resource of
        /// <paramref name="resourceType"/>; BuildMaster's own monitors get one that takes initial values.
        /// </summary>
        public static ResourceMonitorEditor GetEditor(Type monitorType, Type resourceType)
        {
            ArgumentNullException.ThrowIfNull(monitorType);
            if (!typeof(ResourceMonitor).IsAssignableFrom(monitorType))
                throw new ArgumentException($"{monitorType.Name} is not a resource monitor.", nameof(monitorType));

            var watched = ((ResourceMonitor)Activator.CreateInstance(monitorType)).ResourceType;
            if (resourceType != null && watched != null && !watched.IsAssignableFrom(resourceType))
                throw new ArgumentException($"{monitorType.Name} cannot watch a {resourceType.Name}.", nameof(resourceType));

            return monitorType.Assembly == typeof(ResourceMonitorModel).Assembly
                ? new BuildMasterResourceMonitorEditor(monitorType)
                : new ResourceMonitorEditor(monitorType);
        }
    }
}
