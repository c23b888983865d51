using System;
using System.Linq;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.ResourceMonitors
{
    /// <summary>The editor of BuildMaster's own monitors, which a new monitor may open with values given.</summary>
    public sealed class BuildMasterResourceMonitorEditor : ResourceMonitorEditor
    {
        internal BuildMasterResourceMonitorEditor(Type monitorType) : base(monitorType)
        {
        }

        /// <summary>
        /// Shows a new monitor whose list property (such as a git monitor's branches) holds
        /// <paramref name="values"/>.
        /// </summary>
        public void BindToInitialValues(string[] values)
        {
            var instance = Activator.CreateInstance(this.InstanceType);
            var listProperty = Persistence.GetPersistentProperties(this.InstanceType, false).FirstOrDefault(p => p.PropertyType == typeof(string[]) && p.CanWrite);
            listProperty?.SetValue(instance, values);
            this.BindToInstance(instance);
        }
    }
}
