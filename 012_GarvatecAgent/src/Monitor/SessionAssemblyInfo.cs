using System;
using System.Reflection;

namespace Garvatec.Monitor
{
    /// <summary>
    /// An assembly that was loaded in a session's process.
    /// </summary>
    public sealed class SessionAssemblyInfo
    {
        public Guid Id { get; set; }
        public string Caption { get; set; }
        public string Description { get; set; }
        public string CultureName { get; set; }
        public string FullName { get; set; }
        public string ImageRuntimeVersion { get; set; }
        public string Location { get; set; }
        public ProcessorArchitecture ProcessorArchitecture { get; set; }
        public bool GlobalAssemblyCache { get; set; }
        public string Version { get; set; }
        public string FileVersion { get; set; }
        public DateTimeOffset LoadedTimeStamp { get; set; }
    }
}
