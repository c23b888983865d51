using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Garvatec.Monitor;
using Log = Garvatec.Monitor.Log;

namespace Garvatec.Data.Internal
{
    /// <summary>
    /// Analyzes the contents of a session, extracting various derived indices that can be used to expedite searching for
    /// sessions.
    /// </summary>
    internal class SessionAnalysisEngine
    {
        /// <summary>
        /// The maximum number of characters to use from the message caption for generating the caption to use for
        /// aggregated log messages.
        /// </summary>
        private const int MaxCaptionLength = 1024;

        private readonly IndexManager m_Index;
        private readonly Session m_Session;

        private readonly Dictionary<ClassLogMessage, ClassLogMessage> m_ClassLogMessages =
            new Dictionary<ClassLogMessage, ClassLogMessage>();

        private readonly Dictionary<CategoryLogMessage, CategoryLogMessage> m_CategoryLogMessages =
            new Dictionary<CategoryLogMessage, CategoryLogMessage>();

        /// <summary>
        /// The current version of the session analysis.  After significant changes that need to force re-analysis, the
        /// version may be increased.
        /// </summary>
        public static readonly Version AnalysisVersion = new Version(1, 0, 0);

        /// <summary>
        /// Constructs a session analysis engine that will use the provided index and session.  The session must be
        /// already opened.
        /// </summary>
        /// <param name="indexManager"></param>
        /// <param name="session"></param>
        public SessionAnalysisEngine(IndexManager indexManager, Session session)
        {
            m_Index = indexManager;
            m_Session = session;
        }

        /// <summary>
        /// Processes the session, calculating out all of the derived indices and preparing them so that they can be
        /// written to the index.
        /// </summary>
        public void Process()
        {
            // These counts come from the index, not from the messages, and they let a session with
            // no errors or criticals skip reading every message. If the counts are stale, errors
            // in the session go uncounted.
            if ((m_Session.ErrorCount > 0) || (m_Session.CriticalCount > 0))
            {
                Log.Trace(
                    "Iterating through all of the log messages to find interesting errors and criticals.\r\nAccording to the index, there are {0} criticals and {1} errors.",
                    m_Session.CriticalCount, m_Session.ErrorCount);

                //Iterate through all of the log messages chronologically and keep a summary list, with a count, of
                //each combination of class (or category), severity and caption as we find them.
                foreach (LogMessage logMessage in m_Session.Messages)
                {
                    // Skip any messages with a severity value greater than error (warnings and below) as we're only
                    // collecting counts on errors and criticals.
                    if (logMessage.Severity > LogMessageSeverity.Error)
                    {
                        // Lower severity values are more severe here, so only Critical and Error
                        // pass this check. Warnings and anything milder are skipped.
                        continue;
                    }

                    Log.Trace("Found interesting log message to analyze.\r\n{0}", logMessage);

                    //The caption has some specific rules that we apply to it
                    string messageCaption = CalculateCaption(logMessage.Caption);

                    // Add it to our class aggregation and index
                    ClassLogMessage classLogMessage = new ClassLogMessage(logMessage.ClassName, logMessage.Severity,
                                                                          messageCaption);
                    ClassLogMessage existingClassLogMessage;
                    // The dictionary maps each key to itself so that a freshly built probe can
                    // find the instance already stored, and the count goes onto that stored
                    // instance. The default comparer uses the IEquatable Equals and GetHashCode
                    // below, so class name and caption match case-insensitively.
                    if (!m_ClassLogMessages.TryGetValue(classLogMessage, out existingClassLogMessage))
                    {
                        Log.Trace(
                            "Adding new Class Log Message\r\nThere was no existing Class Log message to match the provided log message.");
                        m_ClassLogMessages.Add(classLogMessage, classLogMessage);
                        existingClassLogMessage = classLogMessage;
                    }
                    classLogMessage = null;
                    // A new entry starts at zero and is counted here like any match, so the first
                    // message gives a count of 1.
                    existingClassLogMessage.MessageCount += 1; //Increment the log count

                    // Add this to our category aggregation and index
                    CategoryLogMessage categoryLogMessage = new CategoryLogMessage(logMessage.CategoryName,
                                                                                   logMessage.Severity, messageCaption);
                    CategoryLogMessage existingCategoryLogMessage;
                    // Category aggregation runs on its own, so one message is counted once by
                    // class and once by category, under the same trimmed caption.
                    if (!m_CategoryLogMessages.TryGetValue(categoryLogMessage, out existingCategoryLogMessage))
                    {
                        Log.Trace(
                            "Adding new Category Log Message\r\nThere was no existing Category Log message to match the provided log message.");
                        m_CategoryLogMessages.Add(categoryLogMessage, categoryLogMessage);
                        existingCategoryLogMessage = categoryLogMessage;
                    }
                    categoryLogMessage = null;
                    existingCategoryLogMessage.MessageCount += 1; //Increment the log count
                }
            }
            else
            {
                Log.Trace(
                    "No interesting log messages in session, skipping message analysis.\r\nBecause there are no critical or error log messages in the session (according to the index) we'll skill the long iteration of all the log messages.");
            }

            //Determine our version information
            SessionSummary sessionSummary = m_Session.Summary;

            // The operating system description is built only from the session summary. It does not
            // depend on the messages, so it is written even when the scan is skipped.
            OSVersionInfo osVersion = new OSVersionInfo(sessionSummary.OSPlatformCode, sessionSummary.OSVersion,
                                                        sessionSummary.OSServicePack, sessionSummary.OSSuiteMask,
                                                        sessionSummary.OSProductType);
            Log.Trace(
                "Determined Session Operating System Info\r\nOS Family Name: {0}\r\nOS Edition Name:{1}\r\nOS Service Pack:{2}",
                osVersion.FamilyName, osVersion.EditionName, osVersion.ServicePack);

            // Now actually save our session analysis out to the database
            m_Index.AddSessionAnalysis(m_Session.ID, AnalysisVersion, osVersion);

            // Rows are written only after the session analysis row for this session ID. When the
            // message scan was skipped, both dictionaries are empty and only that row is written.
            foreach (KeyValuePair<ClassLogMessage, ClassLogMessage> classLogMessageEntry in m_ClassLogMessages)
            {
                ClassLogMessage classLogMessage = classLogMessageEntry.Value;
                m_Index.AddClassLogMessage(m_Session.ID, classLogMessage.ClassName, classLogMessage.Severity,
                                           classLogMessage.Caption, classLogMessage.MessageCount);
            }

            foreach (KeyValuePair<CategoryLogMessage, CategoryLogMessage> entry in m_CategoryLogMessages)
            {
                CategoryLogMessage categoryLogMessage = entry.Value;
                m_Index.AddCategoryLogMessage(m_Session.ID, categoryLogMessage.CategoryName,
                                              categoryLogMessage.Severity, categoryLogMessage.Caption,
                                              categoryLogMessage.MessageCount);
            }
        }

        /// <summary>
        /// Used to calculate a caption for a message based on its caption.
        /// </summary>
        /// <param name="caption"></param>
        /// <returns></returns>
        private static string CalculateCaption(string caption)
        {
            // A null caption is treated as empty, so it always produces a string. An empty or
            // all-whitespace caption gives "" and all such messages share one aggregate.
            string newCaption = (caption ?? string.Empty).Trim();
            if (String.IsNullOrEmpty(newCaption))
            {
                return newCaption;
            }

            // The caption is cut at whichever line break comes first, CR or LF. For example, "
            // Disk full\r\nat Foo()" becomes "Disk full", and "A\nB\rC" becomes "A".
            int crFound = newCaption.IndexOf('\r');
            int lfFound = newCaption.IndexOf('\n');

            // If we have either a CR or LF in the message (or both) the caption is only the portion of the string
            // preceding the first return character(s) found.
            int endCaptionAfter = newCaption.Length;
            if (crFound != -1)
            {
                endCaptionAfter = crFound;
            }

            if (lfFound != -1)
            {
                endCaptionAfter = Math.Min(endCaptionAfter, lfFound);
            }

            newCaption = newCaption.Substring(0, endCaptionAfter);
            // The text is trimmed again because it may end in spaces before the break. A caption
            // that starts with a break, such as "\nDetails", becomes "" here.
            newCaption = newCaption.Trim();

            // Only the first line is limited to MaxCaptionLength characters. For example, a
            // 1500-character first line keeps characters 0 to 1023, and a 40-character line stays
            // as it is.
            if (newCaption.Length > 0)
            {
                //Truncate the message after the first 1024 characters.
                newCaption = newCaption.Substring(0, Math.Min(newCaption.Length, MaxCaptionLength));
            }

            return newCaption;
        }

        #region Private classes

        /// <summary>
        /// A class for aggregating log messages by class and caption.
        /// </summary>
        private class ClassLogMessage : IEquatable<ClassLogMessage>
        {
            /// <summary>
            /// Constructs a new class log message, which is used to aggregate log messages by class name, caption, and
            /// severity.
            /// </summary>
            /// <param name="className">The name of the class, if any</param>
            /// <param name="severity">The severity, must not be information</param>
            /// <param name="caption">The caption, will be truncated during aggregation</param>
            public ClassLogMessage(string className, LogMessageSeverity severity, string caption)
            {
                // Null names and captions are stored as "", which keeps them non-null. Equals
                // depends on this when it calls Equals on the other object's strings.
                ClassName = className ?? string.Empty;
                Severity = severity;
                Caption = caption ?? string.Empty;
                MessageCount = 0;
            }

            /// <summary>
            /// The severity of this log message class.
            /// </summary>
            public LogMessageSeverity Severity { get; private set; }

            /// <summary>
            /// The number of messages aggregated into this class.
            /// </summary>
            public int MessageCount { get; set; }

            /// <summary>
            /// The class name in which log messages are created.
            /// </summary>
            public string ClassName { get; private set; }

            /// <summary>
            /// The message caption that was logged.
            /// </summary>
            public string Caption { get; private set; }

            /// <summary>
            /// A suitable hash code (internal use)
            /// </summary>
            public override int GetHashCode()
            {
                // XOR of the hash codes for all the key fields - may produce clustering as it is certain that some of
                // the fields are very likely to be the same in some cases, but that's much better than any hashing
                // scheme we could come up with ourselves (or really hopefully better than most other schemes).
                int hashCode = Severity.GetHashCode();
                if (ClassName != null)
                {
                    // The hash uses the same OrdinalIgnoreCase comparer as Equals, so "IOError"
                    // and "ioerror" give equal keys with equal hashes. The two must be changed
                    // together.
                    hashCode ^= StringComparer.OrdinalIgnoreCase.GetHashCode(ClassName);
                }

                if (Caption != null)
                {
                    hashCode ^= StringComparer.OrdinalIgnoreCase.GetHashCode(Caption);
                }

                return hashCode;
            }

            /// <summary>
            /// Compares this object to another class log message, returning true if they are the same (i.e. they will
            /// produce the same aggregated log message count) and false if they are not the same.
            /// </summary>
            /// <param name="other"></param>
            /// <returns></returns>
            public bool Equals(ClassLogMessage other)
            {
                if (other == null)
                {
                    return false;
                }

                // Severity is compared exactly and the strings ignore case. Two messages that
                // differ only in letter case fall into one aggregate, and the stored entry keeps
                // the casing of the first one seen.
                if (other.Severity != Severity)
                {
                    return false;
                }

                if (!other.ClassName.Equals(ClassName, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                if (!other.Caption.Equals(Caption, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// This mirrors ClassLogMessage but keys on the category name, and it follows the same
        /// null-to-empty and case-insensitive rules.
        /// </summary>
        private class CategoryLogMessage : IEquatable<CategoryLogMessage>
        {
            /// <summary>
            /// Constructs a new category log message, which is used to aggregate log messages by category name, caption,
            /// and severity.
            /// </summary>
            /// <param name="categoryName">The name of the category, if any</param>
            /// <param name="severity">The severity, must not be information</param>
            /// <param name="caption">The caption, will be truncated during aggregation</param>
            public CategoryLogMessage(string categoryName, LogMessageSeverity severity, string caption)
            {
                // Null names and captions are stored as "", which keeps Equals from calling a
                // method on a null string.
                CategoryName = categoryName ?? string.Empty;
                Severity = severity;
                Caption = caption ?? string.Empty;
                MessageCount = 0;
            }

            /// <summary>
            /// The severity of this log message category.
            /// </summary>
            public LogMessageSeverity Severity { get; private set; }

            /// <summary>
            /// The number of messages aggregated into this category.
            /// </summary>
            public int MessageCount { get; set; }

            /// <summary>
            /// The category name in which log messages are created.
            /// </summary>
            public string CategoryName { get; private set; }

            /// <summary>
            /// The message caption that was logged.
            /// </summary>
            public string Caption { get; private set; }

            /// <summary>
            /// A suitable hash code (internal use)
            /// </summary>
            public override int GetHashCode()
            {
                // XOR of the hash codes for all the key fields - may produce clustering as it is certain that some of
                // the fields are very likely to be the same in some cases, but that's much better than any hashing
                // scheme we could come up with ourselves (or really hopefully better than most other schemes).
                int hashCode = Severity.GetHashCode();
                if (CategoryName != null)
                {
                    // This must use the same OrdinalIgnoreCase comparer as Equals so that keys
                    // that are equal hash alike.
                    hashCode ^= StringComparer.OrdinalIgnoreCase.GetHashCode(CategoryName);
                }

                if (Caption != null)
                {
                    hashCode ^= StringComparer.OrdinalIgnoreCase.GetHashCode(Caption);
                }

                return hashCode;
            }

            /// <summary>
            /// Compares this object to another category log message, returning true if they are the same (i.e. they
            /// will produce the same aggregated log message count) and false if they are not the same.
            /// </summary>
            /// <param name="other"></param>
            /// <returns></returns>
            public bool Equals(CategoryLogMessage other)
            {
                if (other == null)
                {
                    return false;
                }

                // Severity is compared exactly, while the category and caption ignore case.
                if (other.Severity != Severity)
                {
                    return false;
                }

                if (!other.CategoryName.Equals(CategoryName, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                if (!other.Caption.Equals(Caption, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                return true;
            }
        }

        #endregion
    }
}
