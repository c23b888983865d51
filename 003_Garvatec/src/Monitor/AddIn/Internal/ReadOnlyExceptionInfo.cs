using Garvatec.Analyst.Data;

namespace Garvatec.Monitor.AddIn.Internal
{
    /// <summary>
    /// Information about an exception and then exceptions that triggered it.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{Message}")]
    internal class ReadOnlyExceptionInfo : IExceptionInfo
    {
        /// <summary>
        /// Every text property reads through to this record on each call. Nothing is copied out.
        /// </summary>
        private readonly ExceptionInfo m_Info;
        /// <summary>
        /// Next link toward the innermost exception, with null marking the innermost. It is set
        /// once by the log message wrapper and never reassigned.
        /// </summary>
        private readonly IExceptionInfo m_InnerException;

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="ReadOnlyExceptionInfo"/> class.
        /// Internal constructor, not suitable for public use.
        /// </summary>
        /// <param name="exceptionInfo">The exception info.</param>
        /// <param name="innerException">The inner exception.</param>
        internal ReadOnlyExceptionInfo(ExceptionInfo exceptionInfo, IExceptionInfo innerException)
        {
            m_Info = exceptionInfo;
            m_InnerException = innerException;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// The full namespace qualified type name of the exception that was thrown.
        /// </summary>
        public string TypeName
        {
            get { return m_Info.TypeName; }
        }

        /// <summary>
        /// The message included in the exception.
        /// </summary>
        public string Message
        {
            get { return m_Info.Message; }
        }

        /// <summary>
        /// The source of the data that caused the exception.
        /// </summary>
        public string Source
        {
            get { return m_Info.Source; }
        }

        /// <summary>
        /// The stack trace that the exception reported.
        /// </summary>
        public string StackTrace
        {
            get { return m_Info.StackTrace; }
        }

        /// <summary>
        /// Read-only information about the exception that triggered this exception, or null if there was no inner exception.
        /// </summary>
        public IExceptionInfo InnerException
        {
            get { return m_InnerException; }
        }

        #endregion Properties
    }
}
