using System;
using System.Collections.Generic;

using Garvatec.Analyst.Data;
using Garvatec.Data;
using Garvatec.Monitor.AddIn;
using Garvatec.Monitor.AddIn.Internal;

namespace Garvatec.Monitor
{
    /// <summary>
    /// Analyzes a session, computing the "analysis version" which represents the version of the analysis engine
    /// used to discover indexed features in a session.  This version is used by upgrades to know if an existing
    /// repository requires re-analysis and to know what analysis we can consider partially complete.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This is a single-use class - you need to create a fresh instance every time you want to re-use it.
    /// </para>
    /// </remarks>
    internal class SessionAnalyzer
    {
        /// <summary>
        /// Passed to both ResetSessionAnalysis and SaveSessionAnalysis, so the stored analysis
        /// records which analysis version produced it.
        /// </summary>
        public static readonly Version AnalysisVersion = new Version(1, 0, 1);
        private const string LogCategory = "Garvatec.Repository.Analysis";

        /// <summary>
        /// Grouped captions are cut to this many characters.
        /// </summary>
        private const int MaxCaptionLength = 1024;
        private readonly IRepositoryAnalysisDataProvider m_Index;
        private readonly Monitor.AddIn.RepositoryAddInManager m_AddInManager;
        private readonly Monitor.AddIn.Internal.ReadOnlySession m_Session;

        public SessionAnalyzer(IRepositoryAnalysisDataProvider indexManager, RepositoryAddInManager addInManager,
                                      Session session)
        {
            m_Index = indexManager;
            m_AddInManager = addInManager;
            // Built-in analysis, events and add-ins see the session only through this read-only
            // wrapper.
            m_Session = new Monitor.AddIn.Internal.ReadOnlySession(session);
        }

        /// <summary>
        /// Event that fires when each log message in a session is analyzed - indicating that it completed with built-in analysis.
        /// </summary>
        public event SessionAnalysisEventHandler BuiltInAnalysisComplete;

        /// <summary>
        /// Event that fires when each log message in a session is analyzed - indicating that it completed with any implemented add-in analysis.
        /// </summary>
        public event SessionAnalysisEventHandler AnalysisComplete;

        /// <summary>
        /// The ID of the session that is being analyzed.
        /// </summary>
        public Guid SessionId
        {
            get { return m_Session.Id; }
        }

        /// <summary>Allows access to the session being analyzed from within this analysis event.</summary>
        public ISession Session
        {
            get { return m_Session; }
        }

        /// <summary>
        /// Returns true if all the summaries were loaded.
        /// </summary>
        /// <remarks>
        /// <para>
        /// When we do our initial analysis we don't force load the summaries.  That's so that we can completely analyze
        /// a large session with reasonable memory usage - we have been known to hit out of memory exceptions in that
        /// case when we tried.
        /// </para>
        /// <para>
        /// This property determines if the summaries were loaded in case an analyzer needs to know if they should
        /// manually load the full session data for deeper analysis.
        /// </para>
        /// </remarks>
        public bool FullDataLoaded
        {
            get { return m_Session.WrappedObject.IsLoaded; }
        }

        /// <summary>Step 1 - analyze all the data in this session.</summary>
        public void Process()
        {
            SessionSummary summary = m_Session.WrappedObject.Summary;

            OSVersionInfo osInfo = new OSVersionInfo(summary.OSPlatformCode, summary.OSVersion, summary.OSServicePack,
                                                     summary.OSSuiteMask, summary.OSProductType);

            Log.Write(LogMessageSeverity.Verbose, LogCategory, "Determined Session Operating System Info", "OS Family Name: {0}\r\nOS Edition Name:{1}\r\nOS Service Pack:{2}", osInfo.FamilyName, osInfo.EditionName, osInfo.ServicePack);

            //now that we're analyzing this session, wipe out all the analysis details.  We do have to first find out what sequence was
            //previously analyzed so that we can show which records are new in this analysis.
            long newFirstSequence = m_Index.ResetSessionAnalysis(m_Session.Id, AnalysisVersion, osInfo);


            // If the session's Analysis is not a SessionAnalysis, this cast throws, and
            // PerformSessionAnalysis logs the failure and dequeues the session.
            SessionAnalysis rawAnalysis = (SessionAnalysis)m_Session.Analysis;

            ////// Do Our Own Analysis //////

            //the analysis engine has to decide for itself what called an "interesting" message.  This query uses the summaries to quickly get us all the "interesting" messages that
            //we might have (it could be more messages than we really want to analyze, but it will at least be everything we are thinking of).
            if (m_Session.WarningCount > 0 || m_Session.ErrorCount > 0 || m_Session.CriticalCount > 0)
            {
                Log.Write(LogMessageSeverity.Verbose, LogCategory, "Iterating through all of the log messages to find interesting warnings, errors and criticals.", "According to the index, there are {0} critical messages, {1} error messages, and {2} warning messages.", m_Session.CriticalCount, m_Session.ErrorCount, m_Session.WarningCount);
                foreach (ReadOnlyLogMessage message in m_Session.Messages)
                {
                    //ignore stuff we don't care about.
                    if ((LogMessageSeverity)message.Severity > LogMessageSeverity.Warning) continue;

                    //Different messages can have different unique captions even if they have the same class.
                    string caption = CalculateCaption(message.Caption);


                    //Collect class log messages
                    ClassLogMessage classMessage = new ClassLogMessage(rawAnalysis, message.ClassName, message.Severity, caption);
                    ClassLogMessage savedClass;
                    //Add this message to the class analysis if it isn't already there
                    if (!rawAnalysis.ClassLogMessages.TryGetValue(classMessage, out savedClass))
                    {
                        Log.Write(LogMessageSeverity.Verbose, LogCategory, "Adding new Class Log Message", "There was no existing Class Log message to match the provided log message.");
                        rawAnalysis.ClassLogMessages.Add(classMessage, classMessage);
                        savedClass = classMessage;
                    }
                    savedClass.AddMessage(message);

                    //new message?
                    if (newFirstSequence > 0 && message.Sequence > newFirstSequence)
                    {
                        if (!rawAnalysis.NewClassLogMessages.TryGetValue(classMessage, out savedClass))
                        {
                            savedClass = new ClassLogMessage(rawAnalysis, message.ClassName, message.Severity, caption);
                            rawAnalysis.NewClassLogMessages.Add(savedClass, savedClass);
                        }
                        savedClass.AddMessage(message);
                    }


                    //Collect Category Log messages
                    CategoryLogMessage categoryMessage = new CategoryLogMessage(rawAnalysis, message.CategoryName, message.Severity, caption);
                    CategoryLogMessage savedCategory;
                    //Add this message to the category analysis if it isn't already there
                    if (!rawAnalysis.CategoryLogMessages.TryGetValue(categoryMessage, out savedCategory))
                    {
                        Log.Write(LogMessageSeverity.Verbose, LogCategory, "Adding new Category Log Message", "There was no existing Category Log message to match the provided log message.");
                        rawAnalysis.CategoryLogMessages.Add(categoryMessage, categoryMessage);
                        savedCategory = categoryMessage;
                    }
                    savedCategory.AddMessage(message);

                    //new message?
                    if (newFirstSequence > 0 && message.Sequence > newFirstSequence)
                    {
                        if (!rawAnalysis.NewCategoryLogMessages.TryGetValue(categoryMessage, out savedCategory))
                        {
                            savedCategory = new CategoryLogMessage(rawAnalysis, message.CategoryName, message.Severity, caption);
                            rawAnalysis.NewCategoryLogMessages.Add(savedCategory, savedCategory);
                        }
                        savedCategory.AddMessage(message);
                    }
                }
            }
            else
            {
                Log.Write(LogMessageSeverity.Verbose, LogCategory, "No interesting log messages in session, skipping message analysis.", "Because there are no critical, error, or warning log messages in the session (according to the index) we'll skill the long iteration of all the log messages.");
            }
            
            //now store the class log message summaries
            foreach (KeyValuePair<ClassLogMessage, ClassLogMessage> pair in rawAnalysis.ClassLogMessages)
            {
                ClassLogMessage message = pair.Value;
                m_Index.AddClassLogMessage(m_Session.Id, message.ClassName, (LogMessageSeverity)message.Severity, message.Caption, message.MessageCount);
            }

            //and the category log message summaries
            foreach (KeyValuePair<CategoryLogMessage, CategoryLogMessage> pair in rawAnalysis.CategoryLogMessages)
            {
                CategoryLogMessage message = pair.Value;
                m_Index.AddCategoryLogMessage(m_Session.Id, message.CategoryName, (LogMessageSeverity)message.Severity, message.Caption, message.MessageCount);
            }

            //Tell anyone interested that we've completed the built-in analysis
            OnBuiltInAnalysisComplete(newFirstSequence, rawAnalysis);

            //once we've gotten our record marked as complete and indexed we need to let our service know that this database can be analyzed
            m_Index.SaveSessionAnalysis(m_Session.Id, AnalysisVersion, osInfo, m_Session.WrappedObject.LastSequence);


            ////// Do their Analysis //////
            {
                //Add-Ins are allowed to do analysis too, but if they write to the repository worker, that will block any further analysis
                //until they are complete, so it should be done fairly quickly or in another service that does external analysis.  Querying
                //the data should be done in the analysis extension server-side only if at all possible.

                IList<SessionAnalyzerExtension> analyzerExtensions = m_AddInManager.GetSessionAnalyzers();
                
                //let anyone else analyze it
                foreach (SessionAnalyzerExtension extension in analyzerExtensions)
                {
                    Log.Write(LogMessageSeverity.Verbose, LogCategory, "Processing session analysis extension", "Calling extension: {0}\r\nFrom AddIn: {1}", extension.Name, extension.Registration.GlobalAddIn.AddInAttribute.Caption);
                    try
                    {
                        // An add-in exception is logged and the next add-in still runs.
                        extension.Process(m_Session); //like build in but ours
                    }
                    catch (Exception ex)
                    {
                        Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, LogCategory, "Unable to process session analysis add in", "Session Id: {0}\r\nAdd In:{1}\r\nException:{2}", m_Session.Id, extension.Name, ex.Message);
                    }
                }

                //Tell anyone interested that we've completed the full analysis.
                OnAnalysisComplete(newFirstSequence, rawAnalysis);
            }
        }

        /// <summary>
        /// Handler exceptions are recorded and swallowed, so Process continues to
        /// SaveSessionAnalysis.
        /// </summary>
        private void OnBuiltInAnalysisComplete(long lastSequence, SessionAnalysis analysis)
        {
            SessionAnalysisEventHandler theEvent = BuiltInAnalysisComplete;
            if (theEvent != null)
            {
                try
                {
                    theEvent(this, new SessionAnalysisEventArgs(this, m_Index, m_Session, lastSequence, analysis.NewIssuesByCategory, analysis.NewIssuesByClass));
                }
                catch (Exception ex)
                {
                    Log.RecordException(0, ex, null, LogCategory, true);

                    //this event triggers external code, that is most likely to have errors.  Log those errors but don't let
                    //them kill our higher-level analysis since we want to keep going at this point.
                }
            }
        }

        private void OnAnalysisComplete(long lastSequence, SessionAnalysis analysis)
        {
            SessionAnalysisEventHandler theEvent = AnalysisComplete;
            if (theEvent != null)
            {
                try
                {
                    theEvent(this, new SessionAnalysisEventArgs(this, m_Index, m_Session, lastSequence, analysis.NewIssuesByCategory, analysis.NewIssuesByClass));
                }
                catch (Exception ex)
                {
                    Log.RecordException(0, ex, null, LogCategory, true);

                    //this event triggers external code, that is most likely to have errors.  Log those errors but don't let
                    //them kill our higher-level analysis since we want to keep going at this point.
                }
            }
        }

        /// <summary>
        /// Removes newlines, tabs, and other special-display elements from the caption string.
        /// </summary>
        /// <param name="caption"></param>
        /// <returns></returns>
        private static string CalculateCaption(string caption)
        {
            //remove any newline characters from the caption - they look bad on the display

            string returnValue = (caption == null ? String.Empty : caption.Trim());

            //empty is empty, quit before we do a bunch on an empty string.
            if (String.IsNullOrEmpty(returnValue))
            {
                return returnValue;
            }

            int firstReturn = returnValue.IndexOf('\r');
            int firstNewLine = returnValue.IndexOf('\n');

            //We might have 0, 1, or 2 stop characters.  Get them all in order and use the first one we find.
            int firstStop = returnValue.Length;

            //first return takes precedence over first newline if there is one
            if (firstReturn != -1) firstStop = firstReturn;
            
            //but if the new line is earlier than the return we want that to take precedence.
            if (firstNewLine != -1) firstStop = Math.Min(firstStop, firstNewLine);

            returnValue = returnValue.Substring(0, firstStop);
            returnValue = returnValue.Trim(); //can't keep stuff that left us trailing whitespace

            //also ignore anything beyond the max length we save for summary strings
            if (returnValue.Length > 0) returnValue = returnValue.Substring(0, Math.Min(returnValue.Length, MaxCaptionLength));

            return returnValue;
        }
    }
}
