using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Windows.Forms;
using Garvatec.Analyst.Data;

// Turn off warnings about missing XML comments
#pragma warning disable 1591

namespace Garvatec.Monitor.AddIn.Internal
{
    /// <summary>
    /// A wrapper for our internal ISession class that converts all of the access to an IReadOnlySession interface.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("Id: {Id} Product: {Product} Application: {Application}")]
    internal class ReadOnlySessionSummary : Garvatec.Analyst.Data.ISessionSummary, IDynamicData
    {
        /// <summary>
        /// Only the data-row constructor assigns this. It is the source for loading the session and
        /// its properties on demand.
        /// </summary>
        private readonly Garvatec.Data.IRepository m_Repository;
        /// <summary>
        /// Set only by the constructor that receives a live session. While it is set, Session()
        /// returns it and never touches the repository.
        /// </summary>
        private ReadOnlySession m_Session;
        /// <summary>
        /// Used when no strong session is held. A loaded session can then be garbage collected
        /// between calls to Session(), and it is reused if it is still alive.
        /// </summary>
        private WeakReference m_SessionReference;
        /// <summary>
        /// Null means not loaded yet, and Properties fills it on first read. Once set, it is never
        /// replaced.
        /// </summary>
        private IDictionary<string, string> m_Properties;

        private Guid m_Id;
        private string m_ProductName;
        private string m_ApplicationName;
        private Version m_ApplicationVersion;
        private ApplicationType m_ApplicationType;
        private string m_ApplicationDescription;

        private string m_Caption;
        private SessionStatus m_Status;
        private string m_TimeZoneCaption;
        private DateTimeOffset m_StartDateTime;
        private DateTimeOffset m_EndDateTime;
        private Version m_AgentVersion;
        private string m_UserName;
        private string m_UserDomainName;
        private string m_HostName;
        private string m_DnsDomainName;

        private int m_MessageCount;
        private int m_CriticalMessageCount;
        private int m_ErrorMessageCount;
        private int m_WarningMessageCount;

        private TimeSpan m_Duration;
        private int m_OSPlatformCode;
        private Version m_OSVersion;
        private string m_OSServicePack;
        private string m_OSCultureName;
        private ProcessorArchitecture m_OSArchitecture;
        private BootMode m_OSBootMode;
        private int m_OSSuiteMaskCode;
        private int m_OSProductTypeCode;

        private Version m_RuntimeVersion;
        private ProcessorArchitecture m_RuntimeArchitecture;
        private string m_CurrentCultureName;
        private string m_CurrentUICultureName;
        private int m_MemoryMB;
        private int m_Processors;
        private int m_ProcessorCores;
        private bool m_UserInteractive;
        private bool m_TerminalServer;
        private int m_ScreenWidth;
        private int m_ScreenHeight;
        private int m_ColorDepth;
        private string m_CommandLine;
        private string m_FullyQualifiedUserName;
        /// <summary>
        /// Null until one of the OS name properties is first read.
        /// </summary>
        private OSVersionInfo m_OsVersionInfo;

        /// <summary>
        /// Copies every value from an in-memory summary and keeps the live session, so Session() on
        /// this instance always returns that same object.
        /// </summary>
        internal ReadOnlySessionSummary(ReadOnlySession session, SessionSummary summary)
        {
            m_Session = session;

            m_Id = summary.Id;
            m_ProductName = summary.Product;
            m_ApplicationName = summary.Application;
            // ApplicationType and SessionStatus are stored as the internal enums. The getters cast
            // them to the Analyst.Data enums by numeric value, so the two enum types must keep
            // matching values.
            m_ApplicationType = summary.ApplicationType;
            m_ApplicationDescription = summary.ApplicationDescription;
            m_ApplicationVersion = summary.ApplicationVersion;
            m_Caption = summary.Caption;
            m_Status = summary.Status;
            m_TimeZoneCaption = summary.TimeZoneCaption;
            m_StartDateTime = summary.StartDateTime;
            m_EndDateTime = summary.EndDateTime;
            m_AgentVersion = summary.AgentVersion;
            m_UserName = summary.UserName;
            m_UserDomainName = summary.UserDomainName;
            m_HostName = summary.HostName;
            m_DnsDomainName = summary.DnsDomainName;

            // Counts are copied once here, so messages added to the session later won't change
            // them.
            m_MessageCount = summary.MessageCount;
            m_CriticalMessageCount = summary.CriticalCount;
            m_ErrorMessageCount = summary.ErrorCount;
            m_WarningMessageCount = summary.WarningCount;

            m_Duration = summary.Duration;
            m_OSPlatformCode = summary.OSPlatformCode;
            m_OSVersion = summary.OSVersion;
            m_OSServicePack = summary.OSServicePack;
            m_OSCultureName = summary.OSCultureName;
            m_OSArchitecture = summary.OSArchitecture;
            m_OSBootMode = summary.OSBootMode;
            m_OSSuiteMaskCode = summary.OSSuiteMask;
            m_OSProductTypeCode = summary.OSProductType;

            m_RuntimeVersion = summary.RuntimeVersion;
            m_RuntimeArchitecture = summary.RuntimeArchitecture;
            m_CurrentCultureName = summary.CurrentCultureName;
            m_CurrentUICultureName = summary.CurrentUICultureName;
            m_MemoryMB = summary.MemoryMB;
            m_Processors = summary.Processors;
            m_ProcessorCores = summary.ProcessorCores;
            m_UserInteractive = summary.UserInteractive;
            m_TerminalServer = summary.TerminalServer;
            m_ScreenWidth = summary.ScreenWidth;
            m_ScreenHeight = summary.ScreenHeight;
            m_ColorDepth = summary.ColorDepth;
            m_CommandLine = summary.CommandLine;
            // The summary's dictionary reference is shared, not copied. If it is null, Properties
            // tries to load the properties on first read.
            m_Properties = summary.Properties;
            // Taken as given rather than derived as in the data-row constructor.
            m_FullyQualifiedUserName = summary.FullyQualifiedUserName;
        }

        /// <summary>
        /// A summary of a live session from the header its agent sent; Update takes later headers.
        /// </summary>
        internal ReadOnlySessionSummary(SessionHeader header, Garvatec.Data.UserDataPreferences dataPreferences)
        {
            m_Id = header.Id;
            m_ProductName = header.Product;
            m_ApplicationName = header.Application;
            m_ApplicationVersion = header.ApplicationVersion;
            m_UserName = header.UserName;
            m_UserDomainName = header.UserDomainName;
            m_HostName = header.HostName;
            m_FullyQualifiedUserName = string.IsNullOrEmpty(m_UserDomainName) ? m_UserName : m_UserDomainName + @"\" + m_UserName;
            m_Properties = new Dictionary<string, string>();
            Update(header, true);
        }

        /// <summary>
        /// Takes the caption, status and times of a newer header of the same session, and its message
        /// counts when includeCounts is set. Returns whether anything changed.
        /// </summary>
        internal bool Update(SessionHeader header, bool includeCounts)
        {
            if (header.Id != m_Id)
                throw new ArgumentException("The header is not for this session.", "header");

            bool changed = m_Caption != header.Caption || m_Status != header.Status
                           || m_StartDateTime != header.StartDateTime || m_EndDateTime != header.EndDateTime;
            m_Caption = header.Caption;
            m_Status = header.Status;
            m_StartDateTime = header.StartDateTime;
            m_EndDateTime = header.EndDateTime;
            m_Duration = m_EndDateTime - m_StartDateTime;

            if (includeCounts)
            {
                changed = changed || m_MessageCount != header.MessageCount || m_CriticalMessageCount != header.CriticalCount
                          || m_ErrorMessageCount != header.ErrorCount || m_WarningMessageCount != header.WarningCount;
                m_MessageCount = header.MessageCount;
                m_CriticalMessageCount = header.CriticalCount;
                m_ErrorMessageCount = header.ErrorCount;
                m_WarningMessageCount = header.WarningCount;
            }

            return changed;
        }

        /// <summary>
        /// Builds the summary from two rows for the same session: the session row and its details
        /// row. Every column read here must be present and non-null, because casting DBNull to
        /// string, int, bool or DateTime throws InvalidCastException. Any bad value fails the whole
        /// construction.
        /// </summary>
        internal ReadOnlySessionSummary(Garvatec.Data.IRepository repository, DataRow sessionDataRow, DataRow sessionDetailsRow)
        {
            m_Repository = repository;

            // get the columns of the session summary from the two datarows
            m_Id = (Guid)sessionDataRow["Session_Id"];
            m_ProductName = Garvatec.Monitor.StringReference.GetReference((string)sessionDataRow["Product_Name"]);
            m_ApplicationName = Garvatec.Monitor.StringReference.GetReference((string)sessionDataRow["Application_Name"]);
            // Enum names are matched ignoring case. A name with no matching member makes
            // Enum.Parse throw ArgumentException.
            m_ApplicationType = (ApplicationType)Enum.Parse(typeof(ApplicationType), (string)sessionDataRow["Application_Type_Name"], true);
            m_ApplicationDescription = Garvatec.Monitor.StringReference.GetReference((string)sessionDataRow["Application_Description"]);
            m_ApplicationVersion = new Version((string)sessionDataRow["Application_Version"]);
            m_Caption = Garvatec.Monitor.StringReference.GetReference((string)sessionDataRow["Caption"]);
            m_Status = (SessionStatus)Enum.Parse(typeof(SessionStatus), (string)sessionDataRow["Status_Name"], true);

            m_TimeZoneCaption = Garvatec.Monitor.StringReference.GetReference((string)sessionDataRow["Time_Zone_Caption"]);
            // The offset columns hold minutes, so 120 gives +02:00 and -300 gives -05:00. The
            // constructor throws if the offset is outside ±14 hours. It also throws if the
            // DateTime's Kind is Utc or Local and the offset doesn't match it.
            m_StartDateTime = new DateTimeOffset((DateTime)sessionDataRow["Start_Dt"], new TimeSpan(0, (int)sessionDataRow["Start_Dt_Offset"], 0));
            m_EndDateTime = new DateTimeOffset((DateTime)sessionDataRow["End_Dt"], new TimeSpan(0, (int)sessionDataRow["End_Dt_Offset"], 0));

            m_AgentVersion = new Version((string)sessionDataRow["Agent_Version"]);
            m_UserName = Garvatec.Monitor.StringReference.GetReference((string)sessionDataRow["User_Name"]);
            m_UserDomainName = Garvatec.Monitor.StringReference.GetReference((string)sessionDataRow["User_Domain_Name"]);
            m_HostName = Garvatec.Monitor.StringReference.GetReference((string)sessionDataRow["Host_Name"]);
            m_DnsDomainName = Garvatec.Monitor.StringReference.GetReference((string)sessionDataRow["DNS_Domain_Name"]);

            m_MessageCount = (int)sessionDataRow["Message_Count"];
            m_CriticalMessageCount = (int)sessionDataRow["Critical_Message_Count"];
            m_ErrorMessageCount = (int)sessionDataRow["Error_Message_Count"];
            m_WarningMessageCount = (int)sessionDataRow["Warning_Message_Count"];

            // Duration is stored as whole seconds. For example, 3725 becomes 01:02:05.
            m_Duration = new TimeSpan(0, 0, (int)sessionDataRow["Duration_Sec"]);
            // From here on, every value comes from the details row rather than the session row.
            m_OSPlatformCode = (int)sessionDetailsRow["OS_Platform_Code"];
            m_OSVersion = new Version((string)sessionDetailsRow["OS_Version"]);
            m_OSServicePack = Garvatec.Monitor.StringReference.GetReference((string)sessionDetailsRow["OS_Service_Pack"]);
            m_OSCultureName = Garvatec.Monitor.StringReference.GetReference((string)sessionDetailsRow["OS_Culture_Name"]);
            m_OSArchitecture = (ProcessorArchitecture)Enum.Parse(typeof(ProcessorArchitecture), (string)sessionDetailsRow["OS_Architecture_Name"], true);
            m_OSBootMode = (BootMode)Enum.Parse(typeof(BootMode), (string)sessionDetailsRow["OS_Boot_Mode_Name"], true);
            m_OSSuiteMaskCode = (int)sessionDetailsRow["OS_Suite_Mask_Code"];
            m_OSProductTypeCode = (int)sessionDetailsRow["OS_Product_Type_Code"];

            m_RuntimeVersion = new Version((string)sessionDetailsRow["Runtime_Version"]);
            m_RuntimeArchitecture = (ProcessorArchitecture)Enum.Parse(typeof(ProcessorArchitecture), (string)sessionDetailsRow["Runtime_Architecture_Name"], true);
            m_CurrentCultureName = Garvatec.Monitor.StringReference.GetReference((string)sessionDetailsRow["Current_Culture_Name"]);
            m_CurrentUICultureName = Garvatec.Monitor.StringReference.GetReference((string)sessionDetailsRow["Current_UI_Culture_Name"]);
            m_MemoryMB = (int)sessionDetailsRow["Memory_MB"];
            m_Processors = (int)sessionDetailsRow["Processors"];
            m_ProcessorCores = (int)sessionDetailsRow["Processor_Cores"];
            m_UserInteractive = (bool)sessionDetailsRow["User_Interactive"];
            m_TerminalServer = (bool)sessionDetailsRow["Terminal_Server"];
            m_ScreenWidth = (int)sessionDetailsRow["Screen_Width"];
            m_ScreenHeight = (int)sessionDetailsRow["Screen_Height"];
            m_ColorDepth = (int)sessionDetailsRow["Color_Depth"];
            m_CommandLine = Garvatec.Monitor.StringReference.GetReference((string)sessionDetailsRow["Command_Line"]);

            //and construct a couple of derived fields
            m_FullyQualifiedUserName = string.IsNullOrEmpty(UserDomainName) ? UserName : StringReference.GetReference(UserDomainName + @"\" + UserName);
        }

        /// <summary>
        /// Creates our wrapped read-only session object if it's not already created and then returns it.
        /// </summary>
        /// <returns>Returns the IReadOnlySession interface to the wrapped session.</returns>
        public Garvatec.Analyst.Data.ISession Session()
        {
            Garvatec.Analyst.Data.ISession session = null;

            // This locks on the instance, as Properties does, so a session load and a property
            // load for the same summary run one at a time.
            lock (this) // we only create the session once and we ensure thread safety
            {
                // A session passed to the constructor always takes precedence over the weak cache.
                if (m_Session == null)
                {
                    //always use the soft reference if it's available
                    if (m_SessionReference != null)
                    {
                        // Target becomes null once the session has been collected, and the as-cast
                        // also yields null for any other type.
                        session = m_SessionReference.Target as ReadOnlySession;
                    }

                    if (session == null)
                    {
                        //it wasn't valid, create a new one
                        session = new ReadOnlySession(m_Repository.GetSession(m_Id));
                        // The new session is held only weakly here. After every caller drops it,
                        // the next call may load it again from the repository.
                        m_SessionReference = new WeakReference(session);
                    }
                }
                else
                {
                    session = m_Session;
                }
            }

            return session;
        }

        /// <summary>
        /// Unique Global Identifier (GUID) for this session
        /// </summary>
        public Guid Id
        { get { return m_Id; } }

        /// <summary>
        /// A displayable name for the time zone the session acquired its timestamps in (from the host machine)
        /// </summary>
        public string TimeZoneCaption
        { get { return m_TimeZoneCaption; } }

        /// <summary>
        /// Session start time in UTC
        /// </summary>
        public DateTimeOffset StartDateTime
        { get { return m_StartDateTime; } }

        /// <summary>
        /// Session end time in UTC
        /// </summary>
        public DateTimeOffset EndDateTime
        { get { return m_EndDateTime; } }

        /// <summary>
        /// Duration of the session (time between start and end times)
        /// </summary>
        public TimeSpan Duration
        { get { return m_Duration; } }

        /// <summary>
        /// Caption for session that should be a human readable string largely unique to this session.
        /// </summary>
        public string Caption
        { get { return m_Caption; } }

        /// <summary>
        /// Product name which must be a valid file name (may only contain letters, digits, and
        /// underscore) of the product that is using Garvatec.Agent for logging.  The product name
        /// of a utility program is the name of the product for which it provides a utility.
        /// </summary>
        public string Product
        { get { return m_ProductName; } }

        /// <summary>
        /// The application name of the product using Garvatec.Agent for logging
        /// </summary>
        public string Application
        { get { return m_ApplicationName; } }

        /// <summary>
        /// Type of the product that is using Garvatec.Agent.
        /// </summary>
        public Garvatec.Analyst.Data.ApplicationType ApplicationType
        { get { return (Garvatec.Analyst.Data.ApplicationType)m_ApplicationType; } }

        /// <summary>
        /// Description of the application that is using Garvatec.Agent
        /// </summary>
        public string ApplicationDescription
        { get { return m_ApplicationDescription; } }

        /// <summary>
        /// Version of the product that is using Garvatec.Agent
        /// </summary>
        public Version ApplicationVersion
        { get { return m_ApplicationVersion; } }

        /// <summary>
        /// Version of the product that was used to collect the session data
        /// </summary>
        public Version AgentVersion
        { get { return m_AgentVersion; } }

        /// <summary>
        /// The name of the host this session is from
        /// </summary>
        public string HostName
        { get { return m_HostName; } }

        /// <summary>
        /// The DNS domain name of the host this session is from
        /// </summary>
        public string DnsDomainName
        { get { return m_DnsDomainName; } }

        /// <summary>
        /// The user name of the session in domain\user_name format if AuthDomainName
        /// was specified.
        /// </summary>
        public string FullyQualifiedUserName
        { get { return m_FullyQualifiedUserName; } }

        /// <summary>
        /// Logon name of the user.  Note this is not the fully qualified name of the user.
        /// </summary>
        public string UserName
        { get { return m_UserName; } }

        /// <summary>
        /// The domain of the user logged on to this machine.
        /// </summary>
        public string UserDomainName
        { get { return m_UserDomainName; } }

        /// <summary>
        /// The version of the operating system (note that service pack isn't included)
        /// </summary>
        public Version OSVersion
        { get { return m_OSVersion; } }

        /// <summary>
        /// The service pack number of the operating system.  If not present, returns null.
        /// </summary>
        public string OSServicePack
        { get { return m_OSServicePack; } }

        /// <summary>
        /// The culture code as returned by the OS
        /// </summary>
        public string OSCultureName
        { get { return m_OSCultureName; } }

        /// <summary>
        /// The OS architecture
        /// </summary>
        public ProcessorArchitecture OSArchitecture
        { get { return m_OSArchitecture; } }

        /// <summary>
        /// The OS boot mode
        /// </summary>
        public BootMode OSBootMode
        { get { return m_OSBootMode; } }

        /// <summary>
        /// Gets the platform code as defined by System.PlatformID.  This information is stored as an extended
        /// property of the OperatingSystem class.
        /// </summary>
        public int OSPlatformCode
        { get { return m_OSPlatformCode; } }

        /// <summary>
        /// Gets the resources installed on the local system operating system that correspond to a Suite
        /// value. This information is stored as an extended property of the OperatingSystem class.
        /// </summary>
        public int OSProductType
        { get { return m_OSProductTypeCode; } }

        /// <summary>
        /// Identifies the resources, such as applications, that are installed on the system operating system. This information is stored as an extended
        /// property of the OperatingSystem class.
        /// </summary>
        public int OSSuiteMask
        { get { return m_OSSuiteMaskCode; } }

        /// <summary>
        /// Gets the OS family name.
        /// </summary>
        public string OSFamilyName
        {
            get
            {
                // All four OS name properties share one OSVersionInfo, built from the stored codes
                // the first time any of them is read.
                EnsureOsVersionInfoLoaded();
                return m_OsVersionInfo.FamilyName;
            }
        }

        /// <summary>
        /// Gets the edition part of the operating system name.  For example, "Ultimate", "Enterprise", "Professional", etc.
        /// Note that for many server OS's this value does not include "Server" which is generally part of the full name.
        /// </summary>
        public string OSEditionName
        {
            get
            {
                EnsureOsVersionInfoLoaded();
                return m_OsVersionInfo.EditionName;
            }
        }

        /// <summary>
        /// The full name of the OS not including the service pack, but including platform (e.g. Microsoft Windows Server 2008 x64).
        /// </summary>
        public string OSFullName
        {
            get
            {
                EnsureOsVersionInfoLoaded();
                return m_OsVersionInfo.FullName;
            }
        }

        /// <summary>
        /// The full name of the OS including the service pack, but not including the platform.
        /// </summary>
        public string OSFullNameWithServicePack
        {
            get
            {
                EnsureOsVersionInfoLoaded();
                return m_OsVersionInfo.FullNameWithServicePack;
            }
        }


        /// <summary>
        /// The version of the runtime framework installed in the OS ((e.g. 1.1.4322.2407)
        /// </summary>
        public Version RuntimeVersion
        { get { return m_RuntimeVersion; } }

        /// <summary>
        /// The architecture of the installed .NET Framework.
        /// </summary>
        public ProcessorArchitecture RuntimeArchitecture
        { get { return m_RuntimeArchitecture; } }

        /// <summary>
        /// The name of the current culture for processing strings (often from user input) and date/time display according to the host computer configuration.
        /// </summary>
        public string CurrentCultureName
        { get { return m_CurrentCultureName; } }

        /// <summary>
        /// The name of the current culture for the user interface according to the host computer configuration.
        /// </summary>
        public string CurrentUICultureName
        { get { return m_CurrentUICultureName; } }

        /// <summary>
        /// The amount of RAM (in mb) installed.
        /// </summary>
        public int MemoryMB
        { get { return m_MemoryMB; } }

        /// <summary>
        /// The quantity of processors installed.
        /// </summary>
        public int Processors
        { get { return m_Processors; } }

        /// <summary>
        /// The quantity of processor cores installed.
        /// </summary>
        public int ProcessorCores
        { get { return m_ProcessorCores; } }

        /// <summary>
        /// Indicates if the process is associated with a shell or user interface.
        /// </summary>
        public bool UserInteractive
        { get { return m_UserInteractive; } }

        /// <summary>
        /// Indicates if the process is a remote desktop session.
        /// </summary>
        public bool TerminalServer
        { get { return m_TerminalServer; } }

        /// <summary>
        /// Supplied as a general indicator of the display resolution.  Returns a size only if the main
        /// display is active, will return 0 if process is not UserInteractive or the display is inactive,
        /// like some remote desktop scenarios.
        /// </summary>
        public int ScreenWidth
        { get { return m_ScreenWidth; } }

        /// <summary>
        /// Supplied as a general indicator of the display resolution.  Returns a size only if the main
        /// display is active, will return 0 if process is not UserInteractive or the display is inactive,
        /// like some remote desktop scenarios.
        /// </summary>
        public int ScreenHeight
        { get { return m_ScreenHeight; } }


        /// <summary>
        /// Supplied as a general indicator of the display resolution.  Returns a size only if the main
        /// display is active, will return 0 if process is not UserInteractive or the display is inactive,
        /// like some remote desktop scenarios.
        /// </summary>
        public int ColorDepth
        { get { return m_ColorDepth; } }

        /// <summary>
        /// The full command line including all of the arguments for the currently running application.
        /// </summary>
        public string CommandLine
        {
            get
            {
                return m_CommandLine;
            }
        }

        #region Session statistics

        /// <summary>
        /// Completion status of the session when it last published a snapshot.
        /// </summary>
        public Garvatec.Analyst.Data.SessionStatus Status
        { get { return (Garvatec.Analyst.Data.SessionStatus)m_Status; } }

        /// <summary>
        /// The number of messages currently in the session
        /// </summary>
        public int MessageCount
        {
            get { return m_MessageCount; }
        }

        /// <summary>
        /// The number of Critical messages currently in the session
        /// </summary>
        public int CriticalCount
        {
            get { return m_CriticalMessageCount; }
        }

        /// <summary>
        /// The number of Error messages currently in the session
        /// </summary>
        public int ErrorCount
        {
            get { return m_ErrorMessageCount; }
        }

        /// <summary>
        /// The number of Warning messages currently in the session
        /// </summary>
        public int WarningCount
        {
            get { return m_WarningMessageCount; }
        }

        #endregion

        /// <summary>
        /// The application specified properties associated with the session
        /// </summary>
        public IDictionary<string, string> Properties
        {
            get
            {
                // Uses the same lock as Session(), so concurrent first reads load the properties
                // only once.
                lock(this)
                {
                    if (m_Properties == null)
                    {
                        // Assigned before loading, so a failed load leaves an empty or partial
                        // dictionary that is never retried.
                        m_Properties = new Dictionary<string, string>();

                        // Get the data for our properties from the repository
                        try
                        {
                            DataSet sumDataSet = m_Repository.GetSessionProperties(m_Id);
                            DataRowCollection sessionRows = sumDataSet.Tables[0].Rows;
                            if (sessionRows.Count > 0)
                            {
                                for (int i=0; i < sessionRows.Count; i++)
                                {
                                    // Name and Value must be non-null strings. A DBNull throws
                                    // here and ends the load at this row.
                                    string name = StringReference.GetReference((string)sessionRows[i]["Name"]);
                                    string value = StringReference.GetReference((string)sessionRows[i]["Value"]);
                                    // Add throws on a duplicate name. The catch below then keeps
                                    // the properties read so far.
                                    m_Properties.Add(name, value);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Logged rather than rethrown, so callers always receive a dictionary.
                            Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, "Garvatec.Add Ins", @"Unable to load properties for session", "An exception was thrown that prevented the properties from being delay loaded.  The user will get an empty properties collection and no error.\r\nSession Id: {0}\r\nException: {1}", m_Id, ex.Message);
                        }
                    }
                }

                // Every caller receives the same dictionary instance.
                return m_Properties;
            }
        }

        #region Private Methods

        /// <summary>
        /// Computes once and caches the result. Its inputs are fixed at construction, so the cached
        /// value never goes stale.
        /// </summary>
        private void EnsureOsVersionInfoLoaded()
        {
            if (m_OsVersionInfo == null)
            {
                m_OsVersionInfo = new OSVersionInfo(OSPlatformCode, OSVersion, OSServicePack, OSSuiteMask, OSProductType);
            }
        }

        #endregion
    }
}
