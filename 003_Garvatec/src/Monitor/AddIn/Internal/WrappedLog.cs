using System;
using System.Windows.Forms;

using Garvatec.Analyst.Data;

namespace Garvatec.Monitor.AddIn.Internal
{
    /// <summary>
    /// A concrete implementation of the ILog interface to make it easily available to plug-ins
    /// </summary>
    /// <threadsafety static="false" instance="false"/>
    internal class WrappedLog : Garvatec.Analyst.AddIn.ILog
    {
        /// <summary>
        /// Every message from add-ins is tagged with this log system. The caller chooses only the
        /// category.
        /// </summary>
        private const string ThisLogSystem = "AddIns";
        /// <summary>
        /// Passed by every overload that carries an exception and by Write. The overloads without
        /// an exception use a constructor that takes no write mode.
        /// </summary>
        private const LogWriteMode Queued = LogWriteMode.Queued;

        #region ILog Members

        /// <summary>Writes a Critical log message.</summary>
        /// <param name="category">The category of the log message.</param>
        /// <param name="caption">A short caption of the context of the log message</param>
        /// <param name="description">Description of the log message according to the standard .NET Framework message compositing rules.</param>
        /// <param name="args">Zero or more objects to format using string.Format rules.</param>
        public void Critical(string category, string caption, string description, params object[] args)
        {
            // Skipping one frame makes the recorded call stack start at the add-in's call rather
            // than inside this wrapper.
            BasicLogMessage logMessage = new BasicLogMessage(LogMessageSeverity.Critical, ThisLogSystem, category, 1 /* skip one frame */, caption, description, args);
            logMessage.PublishToLog();
        }

        /// <summary>Writes a Critical log message and an attached exception.</summary>
        /// <param name="exception">The exception to log. This is a required parameter (cannot be null).</param>
        /// <param name="category">The category of the log message.</param>
        /// <param name="caption">A short caption of the context of the log message</param>
        /// <param name="description">Description of the log message according to the standard .NET Framework message compositing rules.</param>
        /// <param name="args">Zero or more objects to format using string.Format rules.</param>
        /// <remarks> Normal exceptions are not subjected to a good deal of fault analysis during log writing and so the extra
        /// CPU load associated with sampling call-stacks is not incured for every write.</remarks>
        public void Critical(Exception exception, string category, string caption, string description, params object[] args)
        {
            BasicLogMessage logMessage = new BasicLogMessage(LogMessageSeverity.Critical, Queued, ThisLogSystem, category, 1 /* skip one frame */, exception, caption, description, args);
            logMessage.PublishToLog();
        }


        /// <summary>Writes an Error log message and an attached exception.</summary>
        /// <param name="exception">The exception to log. This is a required parameter (cannot be null).</param>
        /// <param name="category">The category of the log message.</param>
        /// <param name="caption">A short caption of the context of the log message</param>
        /// <param name="description">Description of the log message according to the standard .NET Framework message compositing rules.</param>
        /// <param name="args">Zero or more objects to format using string.Format rules.</param>
        /// <remarks> Normal exceptions are not subjected to a good deal of fault analysis during log writing and so the extra
        /// CPU load associated with sampling call-stacks is not incured for every write.</remarks>
        public void Error(Exception exception, string category, string caption, string description, params object[] args)
        {
            BasicLogMessage logMessage = new BasicLogMessage(LogMessageSeverity.Error, Queued, ThisLogSystem, category, 1 /* skip one frame */, exception, caption, description, args);
            logMessage.PublishToLog();
        }

        /// <summary>Writes an Error log message.</summary>
        /// <param name="category">The category of the log message.</param>
        /// <param name="caption">A short caption of the context of the log message</param>
        /// <param name="description">Description of the log message according to the standard .NET Framework message compositing rules.</param>
        /// <param name="args">Zero or more objects to format using string.Format rules.</param>
        public void Error(string category, string caption, string description, params object[] args)
        {
            BasicLogMessage logMessage = new BasicLogMessage(LogMessageSeverity.Error, ThisLogSystem, category, 1 /* skip one frame */, caption, description, args);
            logMessage.PublishToLog();
        }


        /// <summary>Writes a Warning log message and an attached exception.</summary>
        /// <param name="exception">The exception to log. This is a required parameter (cannot be null).</param>
        /// <param name="category">The category of the log message.</param>
        /// <param name="caption">A short caption of the context of the log message</param>
        /// <param name="description">Description of the log message according to the standard .NET Framework message compositing rules.</param>
        /// <param name="args">Zero or more objects to format using string.Format rules.</param>
        /// <remarks> Normal exceptions are not subjected to a good deal of fault analysis during log writing and so the extra
        /// CPU load associated with sampling call-stacks is not incured for every write.</remarks>
        public void Warning(Exception exception, string category, string caption, string description, params object[] args)
        {
            BasicLogMessage logMessage = new BasicLogMessage(LogMessageSeverity.Warning, Queued, ThisLogSystem, category, 1 /* skip one frame */, exception, caption, description, args);
            logMessage.PublishToLog();
        }

        /// <summary>Writes a Warning log message.</summary>
        /// <param name="category">The category of the log message.</param>
        /// <param name="caption">A short caption of the context of the log message</param>
        /// <param name="description">Description of the log message according to the standard .NET Framework message compositing rules.</param>
        /// <param name="args">Zero or more objects to format using string.Format rules.</param>
        public void Warning(string category, string caption, string description, params object[] args)
        {
            BasicLogMessage logMessage = new BasicLogMessage(LogMessageSeverity.Warning, ThisLogSystem, category, 1 /* skip one frame */, caption, description, args);
            logMessage.PublishToLog();
        }


        /// <summary>Writes an Information log message and an attached exception.</summary>
        /// <param name="exception">The exception to log. This is a required parameter (cannot be null).</param>
        /// <param name="category">The category of the log message.</param>
        /// <param name="caption">A short caption of the context of the log message</param>
        /// <param name="description">Description of the log message according to the standard .NET Framework message compositing rules.</param>
        /// <param name="args">Zero or more objects to format using string.Format rules.</param>
        /// <remarks> Normal exceptions are not subjected to a good deal of fault analysis during log writing and so the extra
        /// CPU load associated with sampling call-stacks is not incured for every write.</remarks>
        public void Information(Exception exception, string category, string caption, string description, params object[] args)
        {
            BasicLogMessage logMessage = new BasicLogMessage(LogMessageSeverity.Information, Queued, ThisLogSystem, category, 1 /* skip one frame */, exception, caption, description, args);
            logMessage.PublishToLog();
        }

        /// <summary>Writes an Information log message.</summary>
        /// <param name="category">The category of the log message.</param>
        /// <param name="caption">A short caption of the context of the log message</param>
        /// <param name="description">Description of the log message according to the standard .NET Framework message compositing rules.</param>
        /// <param name="args">Zero or more objects to format using string.Format rules.</param>
        public void Information(string category, string caption, string description, params object[] args)
        {
            BasicLogMessage logMessage = new BasicLogMessage(LogMessageSeverity.Information, ThisLogSystem, category, 1 /* skip one frame */, caption, description, args);
            logMessage.PublishToLog();
        }

        /// <summary>Writes an Verbose log message and an attached exception.</summary>
        /// <param name="exception">The exception to log. This is a required parameter (cannot be null).</param>
        /// <param name="category">The category of the log message.</param>
        /// <param name="caption">A short caption of the context of the log message</param>
        /// <param name="description">Description of the log message according to the standard .NET Framework message compositing rules.</param>
        /// <param name="args">Zero or more objects to format using string.Format rules.</param>
        /// <remarks> Normal exceptions are not subjected to a good deal of fault analysis during log writing and so the extra
        /// CPU load associated with sampling call-stacks is not incured for every write.</remarks>
        public void Verbose(Exception exception, string category, string caption, string description, params object[] args)
        {
            BasicLogMessage logMessage = new BasicLogMessage(LogMessageSeverity.Verbose, Queued, ThisLogSystem, category, 1 /* skip one frame */, exception, caption, description, args);
            logMessage.PublishToLog();
        }

        /// <summary>Writes a Verbose log message.</summary>
        /// <param name="category">The category of the log message.</param>
        /// <param name="caption">A short caption of the context of the log message</param>
        /// <param name="description">Description of the log message according to the standard .NET Framework message compositing rules.</param>
        /// <param name="args">Zero or more objects to format using string.Format rules.</param>
        public void Verbose(string category, string caption, string description, params object[] args)
        {
            BasicLogMessage logMessage = new BasicLogMessage(LogMessageSeverity.Verbose, ThisLogSystem, category, 1 /* skip one frame */, caption, description, args);
            logMessage.PublishToLog();
        }

        /// <summary>
        /// This method records an Error log message containing the exception message of an exception you caught,
        /// and includes leading frames of the exception, if it was thrown.
        /// </summary>
        /// <param name="exception">The exception to record. Exceptions to the logs are cleared from main memory in the call to Close.</param>
        /// <param name="category">The category of the log message.</param>
        /// <param name="canContinue">Whether the application can continue after this exception.</param>
        public void RecordException(Exception exception, string category, bool canContinue)
        {
            // A null exception is ignored and nothing is recorded.
            if (exception != null)
            {
                // The 1 skips this wrapper's frame so the recorded location is the add-in's call.
                Log.RecordException(1, exception, null, category, canContinue);
            }
        }

        /// <summary>
        /// Indicates during debugging that an exception has occurred during operation.  This method is interactive and allows the
        /// developer or tester to decide how to proceed (if ignore is offered as an alternative). If running under a debugger,
        /// you can attach one to your application's process while the application is paused to break at the line from which
        /// ReportException was called.
        /// </summary>
        /// <param name="exception">The exception to record. Exceptions to the logs are cleared from main memory in the call to Close.</param>
        /// <param name="category">The category of the log message.</param>
        /// <param name="canContinue">Whether the application can continue after this exception.</param>
        /// <param name="waitForResponse">If true this method blocks until the exception is responded to. If false it returns immediately, useful for background threads.</param>
        /// <returns> The recommended action. The caller may ignor the recommended action
        /// and continue execution either by performing a retry or ignore.</returns>
        public DialogResult ReportException(Exception exception, string category, bool canContinue, bool waitForResponse)
        {
            // Stays None when the exception is null, because no prompt is shown in that case.
            DialogResult result = DialogResult.None;

            if (exception != null)
            {
                // With waitForResponse true, this blocks until the user responds.
                result = Log.ReportException(1, exception, null, category, canContinue, waitForResponse);
            }

            return result;
        }

        /// <summary>
        /// Writes a customized log message to the log system. Exceptions posted to this method will not have child exceptions analyzed as
        /// in the normal Exception and ReportException calls. However the app-wide exception history and details will still be recorded (unless
        /// the exception message has already been logged).
        /// </summary>
        /// <param name="severity">The importance of the message.</param>
        /// <param name="skipFrames">Number of additional frames to skip when recording the call-stack.</param>
        /// <param name="exception">Any exceptions being reported with this message</param>
        /// <param name="detailsXml">Any details about this message expressed in XML rendered as a string.</param>
        /// <param name="category">The category of the log message.</param>
        /// <param name="caption">A short caption of the context of the log message</param>
        /// <param name="description">Description of the log message according to the standard .NET Framework message compositing rules.</param>
        /// <param name="args">Zero or more objects to format using string.Format rules.</param>
        /// <remarks>
        /// This method bypasses any level checking and will normally record the message unless the LogSystem is disabled.
        /// </remarks>
        public void Write(Garvatec.Analyst.Data.LogMessageSeverity severity, int skipFrames, Exception exception, string detailsXml, string category, string caption, string description, params object[] args)
        {
            // make sure we're not skipping a negative number of stack frames (nonsense)!
            if (skipFrames < 0)
            {
                // Clamped so that the +1 below still skips exactly this method. For example, -5
                // becomes 1 frame skipped and 2 becomes 3.
                skipFrames = 0;
            }

            // The Analyst severity is cast by numeric value, so both severity enums must keep
            // matching values.
            DetailLogMessage logMessage = new DetailLogMessage((LogMessageSeverity)severity, Queued, ThisLogSystem, category
                                        , skipFrames + 1, exception, detailsXml
                                        , caption, description, args);
            logMessage.PublishToLog();
        }

        #endregion
    }
}
