/*
 * Rebuilds a session from its session file, one line at a time, keyed on each line's first field.
 * Header lines fill the summary, and assembly, metric, message and sample lines fill the
 * collections. Exception lines attach to an earlier message through its sequence number, and the
 * closing line sets the final status and end time. A malformed line is skipped and only raises
 * HasCorruptData, so a session cut off mid-write still loads. The message counts and, without a
 * closing line, the end time are then derived from the messages actually read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Garvatec.Analyst.Data;

namespace Garvatec.Monitor
{
    /// <summary>
    /// A session read back from its session file (see SessionFileWriter for the lines).
    /// </summary>
    public sealed class Session
    {
        /// <summary>
        /// Private, so a Session only comes from Load; every collection exists up front so Load can
        /// add to them without null checks.
        /// </summary>
        private Session()
        {
            Summary = new SessionSummary();
            Threads = new ThreadInfoCollection();
            Assemblies = new SortedDictionary<string, SessionAssemblyInfo>();
            Messages = new LogMessageCollection();
            MetricDefinitions = new MetricDefinitionCollection();
            MetricSamples = new List<MetricSample>();
        }

        public SessionSummary Summary { get; private set; }
        public ThreadInfoCollection Threads { get; private set; }
        public SortedDictionary<string, SessionAssemblyInfo> Assemblies { get; private set; }
        public LogMessageCollection Messages { get; private set; }
        public MetricDefinitionCollection MetricDefinitions { get; private set; }
        public IList<MetricSample> MetricSamples { get; private set; }

        /// <summary>
        /// True when a line of the file could not be read (a session cut off while writing).
        /// </summary>
        public bool HasCorruptData { get; private set; }

        public Guid Id { get { return Summary.Id; } }
        public string Caption { get { return Summary.Caption; } }
        public string Description { get { return Summary.ApplicationDescription; } }
        public SessionStatus Status { get { return Summary.Status; } }
        public int MessageCount { get { return Summary.MessageCount; } }
        public int CriticalCount { get { return Summary.CriticalCount; } }
        public int ErrorCount { get { return Summary.ErrorCount; } }
        public int WarningCount { get { return Summary.WarningCount; } }

        /// <summary>
        /// The most severe severity of the session's messages (None without messages).
        /// </summary>
        public LogMessageSeverity TopSeverity
        {
            get
            {
                LogMessageSeverity top = LogMessageSeverity.None;
                foreach (LogMessage message in Messages)
                {
                    // A smaller severity value counts as more severe. None is only the starting
                    // mark, so the first message always sets the value and later ones replace it
                    // only when lower.
                    if (top == LogMessageSeverity.None || message.Severity < top)
                        top = message.Severity;
                }
                return top;
            }
        }

        public static Session Load(string fileName)
        {
            // The writer keeps the file open for writing, so the share mode must allow Write for a
            // running session to be read at all; Delete lets the file be removed while it is read.
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                return Load(stream);
            }
        }

        public static Session Load(Stream stream)
        {
            Session session = new Session();
            StreamReader reader = new StreamReader(stream, Encoding.UTF8);

            // A missing first line is taken as empty text rather than null. Only the first field
            // of the format line is checked; its version fields are not used.
            string[] format = PlainText.Split(reader.ReadLine() ?? string.Empty);
            if (format[0] != FileHeader.Magic)
                throw new InvalidDataException("The stream is not a Garvatec session file.");

            // Maps message sequence numbers to messages so that later "X" lines can find the
            // message they belong to.
            Dictionary<long, LogMessage> bySequence = new Dictionary<long, LogMessage>();
            HashSet<int> threadIds = new HashSet<int>();
            // Set only by an "F" line; without one the end time is taken from the messages below.
            bool ended = false;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // Each line is parsed on its own, so one bad line marks the session corrupt and
                // reading goes on with the next.
                try
                {
                    string[] f = PlainText.Split(line);
                    // Tags with no case here, such as the "V" lines the writer emits, fall through
                    // and are ignored.
                    switch (f[0])
                    {
                        case "H":
                            PlainText.ReadProperty(session.Summary, f[1], f[2]);
                            break;
                        case "A":
                            // Keyed by full name, so a repeated assembly line replaces the earlier
                            // one; the Id is a fresh Guid on each load and differs between loads
                            // of the same file.
                            session.Assemblies[f[1]] = new SessionAssemblyInfo
                            {
                                Id = Guid.NewGuid(),
                                FullName = f[1],
                                Caption = f[2],
                                CultureName = f[3],
                                Version = f[4],
                                ProcessorArchitecture = (ProcessorArchitecture)PlainText.FromText(typeof(ProcessorArchitecture), f[5]),
                                ImageRuntimeVersion = f[6],
                                Location = f[7],
                                GlobalAssemblyCache = bool.Parse(f[8]),
                                LoadedTimeStamp = (DateTimeOffset)PlainText.FromText(typeof(DateTimeOffset), f[9])
                            };
                            break;
                        case "D":
                            // Only the key of a definition line is kept.
                            session.MetricDefinitions.Add(new LoadedMetricDefinition(f));
                            break;
                        case "M":
                            LogMessage message = LogMessage.FromFields(f);
                            session.Messages.Add(message);
                            // A later message with the same sequence number takes over the map
                            // entry, so exceptions then attach to it.
                            bySequence[message.Sequence] = message;
                            // A thread is added the first time its id is seen, which keeps
                            // first-write order; later messages on that id keep the first
                            // ThreadInfo.
                            if (threadIds.Add(message.ThreadInfo.ThreadId))
                                session.Threads.Add(message.ThreadInfo);
                            break;
                        case "X":
                            // The second field is the owning message's sequence number. If no
                            // earlier "M" line carries it, the lookup throws KeyNotFoundException
                            // and the line counts as corrupt.
                            bySequence[long.Parse(f[1])].AddException(f);
                            break;
                        case "S":
                            session.MetricSamples.Add(new MetricSample
                            {
                                Key = f[1],
                                InstanceName = f[2],
                                Timestamp = (DateTimeOffset)PlainText.FromText(typeof(DateTimeOffset), f[3]),
                                Value = (double)PlainText.FromText(typeof(double), f[4])
                            });
                            break;
                        case "E":
                            MetricSample sample = new MetricSample
                            {
                                Key = f[1],
                                Timestamp = (DateTimeOffset)PlainText.FromText(typeof(DateTimeOffset), f[2])
                            };
                            // Fields after the timestamp are name/value pairs. For
                            // E,key,time,a,1,b,2 this sets a=1 and b=2; with an odd count the last
                            // unpaired field is dropped.
                            for (int i = 3; i + 1 < f.Length; i += 2)
                                sample.Values[f[i]] = f[i + 1];
                            session.MetricSamples.Add(sample);
                            break;
                        case "F":
                            session.Summary.Status = (SessionStatus)PlainText.FromText(typeof(SessionStatus), f[1]);
                            session.Summary.EndDateTime = (DateTimeOffset)PlainText.FromText(typeof(DateTimeOffset), f[2]);
                            ended = true;
                            break;
                    }
                }
                catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is KeyNotFoundException || ex is ArgumentException || ex is OverflowException)
                {
                    session.HasCorruptData = true;
                }
            }

            // the counts are those of the messages the file holds
            SessionSummary summary = session.Summary;
            // Recounted from the loaded messages, overriding any counts the header lines gave.
            summary.MessageCount = session.Messages.Count;
            summary.CriticalCount = summary.ErrorCount = summary.WarningCount = 0;
            foreach (LogMessage message in session.Messages)
            {
                if (message.Severity == LogMessageSeverity.Critical)
                    summary.CriticalCount++;
                else if (message.Severity == LogMessageSeverity.Error)
                    summary.ErrorCount++;
                else if (message.Severity == LogMessageSeverity.Warning)
                    summary.WarningCount++;
                // For an unfinished session the end time becomes the latest message time, but only
                // if it is later than the header's end time.
                if (!ended && message.TimeStamp > summary.EndDateTime)
                    summary.EndDateTime = message.TimeStamp;
            }

            return session;
        }

        /// <summary>
        /// Stands in for a metric definition with nothing but its key.
        /// </summary>
        private sealed class LoadedMetricDefinition : IMetricDefinition
        {
            public LoadedMetricDefinition(string[] fields)
            {
                Key = fields[1];
            }

            public string Key { get; private set; }
        }
    }
}
