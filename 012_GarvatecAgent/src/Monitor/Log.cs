/*
 * Runs one session at a time behind a single lock. StartSession creates the summary and the file
 * writer, the write methods append lines only while that writer exists, and EndSession closes it
 * with the final summary. Each log message gets a sequence number, updates the summary's counts,
 * goes to the file and into a bounded queue of recent messages, and is then handed to
 * MessageRecorded subscribers such as the live view channel. Definition lines are kept for the
 * whole process and given to each new writer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Garvatec.Analyst.Data;
using Garvatec.Messaging.Net;

namespace Garvatec.Monitor
{
    /// <summary>
    /// The agent's entry point: records log messages and metric samples of the running process in a
    /// session file (StartSession .. EndSession) and streams them to a live monitor server when one
    /// is given (StartLiveStream). Writes before StartSession or after EndSession are dropped.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// The most messages kept for viewers that join late; after 1500 messages, only sequences
        /// 501 to 1500 remain.
        /// </summary>
        private const int LiveBacklog = 1000;

        private static readonly object s_Lock = new object();
        private static readonly MetricDefinitionCollection s_Metrics = new MetricDefinitionCollection();
        /// <summary>
        /// Definition lines of the whole process; neither StartSession nor EndSession clears them,
        /// so each new session's writer receives them all.
        /// </summary>
        private static readonly List<string> s_Definitions = new List<string>();
        private static readonly Queue<LogMessage> s_Recent = new Queue<LogMessage>();
        private static SessionSummary s_Summary;
        private static SessionFileWriter s_Writer;
        private static AgentLiveClient s_LiveClient;
        /// <summary>
        /// StartSession resets this to 0, so each session numbers its messages from 1.
        /// </summary>
        private static long s_Sequence;

        /// <summary>
        /// Raised after a message is recorded (on the writing thread).
        /// </summary>
        internal static event Action<LogMessage> MessageRecorded;

        /// <summary>
        /// When true, callers skip writing their own diagnostics.
        /// </summary>
        public static bool SilentMode { get; set; }

        public static MetricDefinitionCollection Metrics
        {
            get { return s_Metrics; }
        }

        /// <summary>
        /// The current session's summary; before a session starts, the summary the next one will have.
        /// </summary>
        public static SessionSummary SessionSummary
        {
            get
            {
                lock (s_Lock)
                {
                    // Created on first read so callers can see the summary, including its id,
                    // before StartSession; EndSession clears it so the next read makes a fresh
                    // one.
                    if (s_Summary == null)
                        s_Summary = SessionSummary.ForCurrentProcess();
                    return s_Summary;
                }
            }
        }

        /// <summary>
        /// The folder that session files are written to.
        /// </summary>
        public static string SessionFolder { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Garvatec", "Sessions");

        public static bool IsSessionStarted
        {
            get { lock (s_Lock) return s_Writer != null; }
        }

        /// <summary>
        /// The file of the running session, or null.
        /// </summary>
        public static string SessionFileName
        {
            get { lock (s_Lock) return s_Writer == null ? null : s_Writer.FileName; }
        }

        public static void StartSession(string product, string application, Version applicationVersion)
        {
            lock (s_Lock)
            {
                // A second StartSession while a session runs does nothing, so the file and the
                // numbering are kept.
                if (s_Writer != null)
                    return;

                SessionSummary summary = SessionSummary.ForCurrentProcess();
                if (s_Summary != null)
                    summary.Id = s_Summary.Id; // the id handed out before the start stays the session's id
                summary.Product = product;
                summary.Application = application;
                summary.ApplicationVersion = applicationVersion;
                // For example, application "Billing" and version 2.1 give the caption "Billing
                // 2.1".
                summary.Caption = application + " " + applicationVersion;
                s_Summary = summary;
                s_Sequence = 0;
                // Messages of an earlier session must not reach a viewer of this one.
                s_Recent.Clear();

                s_Writer = new SessionFileWriter(Path.Combine(SessionFolder, summary.Id + ".gsf"), summary, s_Definitions);
            }
        }

        /// <summary>
        /// Ends the session: closes the live stream and the file; the next StartSession begins a new session.
        /// </summary>
        public static void EndSession()
        {
            // The live client is detached under the lock but shut down outside it, so its shutdown
            // never holds s_Lock while other threads write.
            AgentLiveClient liveClient;
            lock (s_Lock)
            {
                liveClient = s_LiveClient;
                s_LiveClient = null;
            }

            if (liveClient != null)
                liveClient.EndSession();

            lock (s_Lock)
            {
                // Ending twice, or without a start, returns here after the live client step.
                if (s_Writer == null)
                    return;

                // The summary is marked as a normal end and stamped with the current time before
                // it is passed to Close.
                s_Summary.Status = SessionStatus.Normal;
                s_Summary.EndDateTime = DateTimeOffset.Now;
                s_Writer.Close(s_Summary);
                s_Writer = null;
                s_Summary = null;
            }
        }

        /// <summary>
        /// Streams the running session to the live monitor server's agent port.
        /// </summary>
        public static void StartLiveStream(NetworkConnectionOptions agentPort)
        {
            AgentLiveClient client;
            lock (s_Lock)
            {
                // A live stream needs a running session and no live client yet; otherwise the call
                // is ignored.
                if (s_Writer == null || s_LiveClient != null)
                    return;

                client = s_LiveClient = new AgentLiveClient(agentPort);
            }
            // Start runs after the lock is released, so whatever it does never holds s_Lock.
            client.Start();
        }

        public static void Write(LogMessageSeverity severity, string category, string caption, string description, params object[] args)
        {
            WriteMessage(severity, null, category, caption, description, args);
        }

        public static void Write(LogMessageSeverity severity, LogWriteMode writeMode, Exception exception, string category, string caption, string description, params object[] args)
        {
            WriteMessage(severity, exception, category, caption, description, args);
        }

        public static void Write(LogMessageSeverity severity, LogWriteMode writeMode, Exception exception, bool attributeToException, string category, string caption, string description, params object[] args)
        {
            WriteMessage(severity, exception, category, caption, description, args);
        }

        /// <summary>
        /// Records a metric sample.
        /// </summary>
        public static void Write(MetricSample sample)
        {
            lock (s_Lock)
            {
                // A sample becomes a line starting with S, followed by key, instance name,
                // timestamp and value; without a session it is dropped.
                if (s_Writer != null)
                    s_Writer.WriteLine(PlainText.Line("S", sample.Key, sample.InstanceName, sample.Timestamp, sample.Value));
            }
        }

        public static void WriteMessage(LogMessageSeverity severity, LogWriteMode writeMode, int skipFrames, Exception exception, string category,
            string caption, string description, params object[] args)
        {
            WriteMessage(severity, exception, category, caption, description, args);
        }

        /// <summary>
        /// The address that DisplayWebPage takes pages from; without one no page is shown.
        /// </summary>
        public static Uri WebSiteUrl { get; set; }

        /// <summary>
        /// Opens a page of the web site (WebSiteUrl) in the user's browser.
        /// </summary>
        public static void DisplayWebPage(string relativeUrl)
        {
            if (WebSiteUrl == null)
            {
                Write(LogMessageSeverity.Warning, "Garvatec.Monitor", "No web site to show the page from", "WebSiteUrl is not set, so {0} is not shown.", relativeUrl);
                return;
            }

            // The relative address is resolved against WebSiteUrl by standard Uri rules, so
            // without a trailing slash the base's last segment is replaced.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(new Uri(WebSiteUrl, relativeUrl).ToString()) { UseShellExecute = true });
        }

        public static void RecordException(int skipFrames, Exception exception, IDictionary properties, string category, bool canContinue)
        {
            // canContinue selects Error, otherwise Critical. The caption is the type name and
            // message, as in "IOException: Disk full", and there is no description.
            WriteMessage(canContinue ? LogMessageSeverity.Error : LogMessageSeverity.Critical, exception, category,
                exception.GetType().Name + ": " + exception.Message, null, null);
        }

        internal static void RecordEventSample(string key, DateTimeOffset timestamp, IList<KeyValuePair<string, object>> values)
        {
            // Field layout is E, key, timestamp, then each value's name and value in turn; two
            // values give 3 + 2 * 2 = 7 fields.
            object[] fields = new object[3 + values.Count * 2];
            fields[0] = "E";
            fields[1] = key;
            fields[2] = timestamp;
            for (int i = 0; i < values.Count; i++)
            {
                fields[3 + i * 2] = values[i].Key;
                fields[4 + i * 2] = values[i].Value;
            }

            lock (s_Lock)
            {
                if (s_Writer != null)
                    s_Writer.WriteLine(PlainText.Line(fields));
            }
        }

        /// <summary>
        /// Records a metric definition line in this and every later session of the process.
        /// </summary>
        internal static void RecordDefinition(string line)
        {
            lock (s_Lock)
            {
                // The line is kept even when no session is running, so StartSession can pass it to
                // the next writer.
                s_Definitions.Add(line);
                if (s_Writer != null)
                    s_Writer.WriteLine(line);
            }
        }

        internal static SessionHeader GetSessionHeader()
        {
            lock (s_Lock)
            {
                // The SessionSummary getter takes s_Lock again; the lock is re-entrant on the same
                // thread, so this doesn't block. A missing summary is created here.
                return SessionHeader.FromSummary(SessionSummary);
            }
        }

        /// <summary>
        /// The last messages of the session after the given sequence number, oldest first.
        /// </summary>
        internal static LogMessage[] GetRecentMessages(long afterSequence)
        {
            lock (s_Lock)
            {
                List<LogMessage> messages = new List<LogMessage>();
                foreach (LogMessage message in s_Recent)
                {
                    // A live channel passes the viewer's last sequence here: with 1001 messages
                    // written and afterSequence 995, this returns 996 to 1001.
                    if (message.Sequence > afterSequence)
                        messages.Add(message);
                }
                return messages.ToArray();
            }
        }

        private static void WriteMessage(LogMessageSeverity severity, Exception exception, string category, string caption, string description, object[] args)
        {
            LogMessage message;
            lock (s_Lock)
            {
                // Without a running session the message is dropped and no sequence number is used.
                if (s_Writer == null)
                    return;

                message = new LogMessage
                {
                    Id = Guid.NewGuid(),
                    Sequence = ++s_Sequence,
                    TimeStamp = DateTimeOffset.Now,
                    Severity = severity,
                    LogSystem = "Garvatec",
                    CategoryName = category,
                    User = s_Summary.FullyQualifiedUserName,
                    Caption = caption,
                    Description = Format(description, args),
                    ThreadInfo = ThreadInfo.ForCurrentThread(),
                    Exceptions = exception == null ? new ExceptionInfo[0] : ExceptionInfo.FromException(exception)
                };

                // Every message adds to MessageCount and moves EndDateTime; only Critical, Error
                // and Warning have their own counters.
                s_Summary.MessageCount++;
                s_Summary.EndDateTime = message.TimeStamp;
                if (severity == LogMessageSeverity.Critical)
                    s_Summary.CriticalCount++;
                else if (severity == LogMessageSeverity.Error)
                    s_Summary.ErrorCount++;
                else if (severity == LogMessageSeverity.Warning)
                    s_Summary.WarningCount++;

                s_Writer.WriteLine(message.ToLines());

                // Once the queue grows past LiveBacklog, its oldest entry is dropped, so it never
                // holds more than 1000 messages.
                s_Recent.Enqueue(message);
                if (s_Recent.Count > LiveBacklog)
                    s_Recent.Dequeue();
            }

            // The event is raised after s_Lock is released. A live channel's handler takes that
            // channel's own lock, and the channel calls GetRecentMessages, which takes s_Lock,
            // while it holds its lock. Raising the event under s_Lock would take the two locks in
            // both orders. Copying the delegate first stops a handler removed in the meantime from
            // making it null between the check and the call.
            Action<LogMessage> recorded = MessageRecorded;
            if (recorded != null)
                recorded(message);
        }

        private static string Format(string format, object[] args)
        {
            // Without arguments the text is kept as it is, so literal braces in a plain
            // description survive.
            if (format == null || args == null || args.Length == 0)
                return format;

            try
            {
                return string.Format(CultureInfo.CurrentCulture, format, args);
            }
            catch (FormatException)
            {
                // A format that needs more arguments than it was given, such as "{0} of {1}" with
                // one argument, falls back to the raw text, so the message is still recorded.
                return format;
            }
        }
    }
}
