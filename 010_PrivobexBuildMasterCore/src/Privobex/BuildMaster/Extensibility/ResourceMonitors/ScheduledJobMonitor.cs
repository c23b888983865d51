using System;
using System.ComponentModel;
using Privobex.Extensibility.ResourceMonitors;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.ResourceMonitors
{
    /// <summary>Runs its trigger on a schedule rather than on a change of a resource.</summary>
    [DisplayName("Scheduled Job")]
    [Description("Runs the trigger's action on a schedule.")]
    public sealed class ScheduledJobMonitor : ResourceMonitor
    {
        /// <summary>Watches no resource.</summary>
        public override Type ResourceType => null;

        /// <summary>When to run, as a Quartz cron expression.</summary>
        [Persistent]
        public string CronExpression { get; set; }
    }
}
