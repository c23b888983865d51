/*
 * Holds what is known about a session's application, user, machine, OS, runtime and message
 * counts. ForCurrentProcess fills one from the running process with a new id, Running status, and
 * equal start and end times. The fields it does not set, such as memory, screen size and colour
 * depth, keep their defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using Garvatec.Analyst.Data;

namespace Garvatec.Monitor
{
    /// <summary>
    /// What a session is about: the application, the process and the machine it ran on, and its counts.
    /// </summary>
    public sealed class SessionSummary
    {
        public SessionSummary()
        {
            // Properties starts empty instead of null, so callers can add to it at once.
            Properties = new Dictionary<string, string>();
        }

        public Guid Id { get; set; }
        public string Product { get; set; }
        public string Application { get; set; }
        public ApplicationType ApplicationType { get; set; }
        public string ApplicationDescription { get; set; }
        public Version ApplicationVersion { get; set; }
        public string Caption { get; set; }
        public SessionStatus Status { get; set; }
        public string TimeZoneCaption { get; set; }
        public DateTimeOffset StartDateTime { get; set; }
        public DateTimeOffset EndDateTime { get; set; }
        public Version AgentVersion { get; set; }
        public string UserName { get; set; }
        public string UserDomainName { get; set; }
        public string HostName { get; set; }
        public string DnsDomainName { get; set; }
        public int MessageCount { get; set; }
        public int CriticalCount { get; set; }
        public int ErrorCount { get; set; }
        public int WarningCount { get; set; }
        /// <summary>
        /// Zero for a summary fresh from ForCurrentProcess, which sets both times to the same
        /// instant.
        /// </summary>
        public TimeSpan Duration { get { return EndDateTime - StartDateTime; } }
        public int OSPlatformCode { get; set; }
        public Version OSVersion { get; set; }
        public string OSServicePack { get; set; }
        public string OSCultureName { get; set; }
        public ProcessorArchitecture OSArchitecture { get; set; }
        public BootMode OSBootMode { get; set; }
        public int OSSuiteMask { get; set; }
        public int OSProductType { get; set; }
        public Version RuntimeVersion { get; set; }
        public ProcessorArchitecture RuntimeArchitecture { get; set; }
        public string CurrentCultureName { get; set; }
        public string CurrentUICultureName { get; set; }
        public int MemoryMB { get; set; }
        public int Processors { get; set; }
        public int ProcessorCores { get; set; }
        public bool UserInteractive { get; set; }
        public bool TerminalServer { get; set; }
        public int ScreenWidth { get; set; }
        public int ScreenHeight { get; set; }
        public int ColorDepth { get; set; }
        public string CommandLine { get; set; }
        public IDictionary<string, string> Properties { get; set; }

        public string FullyQualifiedUserName
        {
            get { return string.IsNullOrEmpty(UserDomainName) ? UserName : UserDomainName + "\\" + UserName; }
        }

        /// <summary>
        /// A summary of the running process, with a new session id.
        /// </summary>
        internal static SessionSummary ForCurrentProcess()
        {
            // One timestamp serves as both start and end, so the duration starts at zero.
            DateTimeOffset now = DateTimeOffset.Now;
            Assembly entry = Assembly.GetEntryAssembly();
            // GetEntryAssembly can return null, for example when the process was not started from
            // a managed executable; the fields below then fall back to "Unknown" and version 0.0.
            AssemblyName entryName = entry == null ? null : entry.GetName();
            OperatingSystem os = Environment.OSVersion;

            SessionSummary summary = new SessionSummary
            {
                Id = Guid.NewGuid(),
                Product = entryName == null ? "Unknown" : entryName.Name,
                Application = entryName == null ? "Unknown" : entryName.Name,
                ApplicationType = Environment.UserInteractive ? ApplicationType.Console : ApplicationType.Service,
                ApplicationVersion = entryName == null ? new Version(0, 0) : entryName.Version,
                Status = SessionStatus.Running,
                TimeZoneCaption = TimeZoneInfo.Local.StandardName,
                StartDateTime = now,
                EndDateTime = now,
                AgentVersion = typeof(SessionSummary).Assembly.GetName().Version,
                UserName = Environment.UserName,
                UserDomainName = Environment.UserDomainName == Environment.MachineName ? null : Environment.UserDomainName,
                HostName = Environment.MachineName,
                OSPlatformCode = (int)os.Platform,
                OSVersion = os.Version,
                OSServicePack = os.ServicePack,
                OSCultureName = CultureInfo.InstalledUICulture.Name,
                OSArchitecture = ToProcessorArchitecture(RuntimeInformation.OSArchitecture),
                OSBootMode = BootMode.Normal,
                RuntimeVersion = Environment.Version,
                RuntimeArchitecture = ToProcessorArchitecture(RuntimeInformation.ProcessArchitecture),
                CurrentCultureName = CultureInfo.CurrentCulture.Name,
                CurrentUICultureName = CultureInfo.CurrentUICulture.Name,
                Processors = Environment.ProcessorCount,
                ProcessorCores = Environment.ProcessorCount,
                UserInteractive = Environment.UserInteractive,
                CommandLine = Environment.CommandLine
            };
            summary.Caption = summary.Application + " " + summary.ApplicationVersion;
            return summary;
        }

        /// <summary>
        /// X64 maps to Amd64. Any architecture without a case here, such as Arm64, becomes None.
        /// </summary>
        private static ProcessorArchitecture ToProcessorArchitecture(Architecture architecture)
        {
            switch (architecture)
            {
                case Architecture.X86: return ProcessorArchitecture.X86;
                case Architecture.X64: return ProcessorArchitecture.Amd64;
                case Architecture.Arm: return ProcessorArchitecture.Arm;
                default: return ProcessorArchitecture.None;
            }
        }
    }
}
