using System;

namespace Privobex.BuildMaster.Extensibility.RepositoryMonitors
{
    /// <summary>How the pages and the runner treat a repository monitor type; a type without it gets the defaults.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class RepositoryMonitorPropertiesAttribute : Attribute
    {
        /// <summary>The monitor watches branches, so a branch filter applies to it.</summary>
        public bool HasBranches { get; set; } = true;
        /// <summary>The monitor is not tied to applications; it runs once for the whole system.</summary>
        public bool SystemOnly { get; set; }
        /// <summary>The monitor is edited as a schedule (a cron expression) rather than by its own properties.</summary>
        public bool UseScheduleUI { get; set; }
    }
}
