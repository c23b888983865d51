using System.Collections.Generic;

namespace Garvatec.Monitor.AddIn.Internal
{
#pragma warning disable 1591 // we don't bother with the docbook documentation errors for what are obvious

    /// <summary>
    /// A wrapper for the core session analysis to make it read only and export it tot he correct interface.
    /// </summary>
    /// <threadsafety static="true" instance="false"/>
    internal class SessionAnalysis : Garvatec.Analyst.Data.ISessionAnalysis
    {
        /// <summary>
        /// No member locks, so an instance is not meant for concurrent use, as the threadsafety tag
        /// states.
        /// </summary>
        private readonly ReadOnlySession m_Session;
        /// <summary>
        /// The four wrappers stay null until their Issues property is first read. After that they
        /// are reused.
        /// </summary>
        private ReadOnlyCategoryLogMessageCollection m_ReadOnlyCategoryLogMessages;
        private ReadOnlyClassLogMessageCollection m_ReadOnlyClassLogMessages;
        private ReadOnlyCategoryLogMessageCollection m_ReadOnlyNewCategoryLogMessages;
        private ReadOnlyClassLogMessageCollection m_ReadOnlyNewClassLogMessages;

        /// <summary>
        /// Keyed by the message itself, so a lookup with an equal message returns the stored
        /// instance.
        /// </summary>
        private readonly Dictionary<ClassLogMessage, ClassLogMessage> m_ClassLogMessages = new Dictionary<ClassLogMessage, ClassLogMessage>();
        private readonly Dictionary<CategoryLogMessage, CategoryLogMessage> m_CategoryLogMessages = new Dictionary<CategoryLogMessage, CategoryLogMessage>();
        private readonly Dictionary<ClassLogMessage, ClassLogMessage> m_NewClassLogMessages = new Dictionary<ClassLogMessage, ClassLogMessage>();
        private readonly Dictionary<CategoryLogMessage, CategoryLogMessage> m_NewCategoryLogMessages = new Dictionary<CategoryLogMessage, CategoryLogMessage>();

        #region Constructors
        /// <summary>
        /// Creates a new analysis for the provided session.
        /// </summary>
        /// <param name="session">The parent session</param>
        internal SessionAnalysis(ReadOnlySession session)
        {
            m_Session = session;
        }
        #endregion

        public Garvatec.Analyst.Data.ISession Session
        {
            get
            {
                return m_Session;
            }
        }

        /// <summary>
        /// The dictionary of all class log messages categorized in this analysis
        /// </summary>
        internal Dictionary<ClassLogMessage, ClassLogMessage> ClassLogMessages
        {
            get
            {
                // Returns the live dictionary so analysis code can fill it. Fill it before the
                // matching Issues property is first read, because the wrapper is created only
                // once.
                return this.m_ClassLogMessages;
            }
        }

        /// <summary>
        /// The dictionary of all message log messages categorized in this analysis
        /// </summary>
        internal Dictionary<CategoryLogMessage, CategoryLogMessage> CategoryLogMessages
        {
            get
            {
                return this.m_CategoryLogMessages;
            }
        }

        /// <summary>
        /// The dictionary of class log messages that are new to this session (not in predecessor session)
        /// </summary>
        internal Dictionary<ClassLogMessage, ClassLogMessage> NewClassLogMessages
        {
            get
            {
                return this.m_NewClassLogMessages;
            }
        }

        /// <summary>
        /// The dictionary of message log messages that are new to this session (not in predecessor session)
        /// </summary>
        internal Dictionary<CategoryLogMessage, CategoryLogMessage> NewCategoryLogMessages
        {
            get
            {
                return this.m_NewCategoryLogMessages;
            }
        }

        #region ISessionAnalysis Implementation

        /// <summary>
        /// Implemented explicitly, so it is reachable only through ISessionAnalysis. The New
        /// variants below are public.
        /// </summary>
        Garvatec.Analyst.Data.ICategoryLogMessageCollection Garvatec.Analyst.Data.ISessionAnalysis.IssuesByCategory
        {
            get
            {
                if (m_ReadOnlyCategoryLogMessages == null)
                {
                    m_ReadOnlyCategoryLogMessages = ReadOnlyCategoryLogMessageCollection.WrapObjects(m_CategoryLogMessages);
                }

                return m_ReadOnlyCategoryLogMessages;
            }
        }

        Garvatec.Analyst.Data.IClassLogMessageCollection Garvatec.Analyst.Data.ISessionAnalysis.IssuesByClass
        {
            get
            {
                if (m_ReadOnlyClassLogMessages == null)
                {
                    m_ReadOnlyClassLogMessages = ReadOnlyClassLogMessageCollection.WrapObjects(m_ClassLogMessages);
                }

                return m_ReadOnlyClassLogMessages;
            }
        }

        public Garvatec.Analyst.Data.ICategoryLogMessageCollection NewIssuesByCategory
        {
            get
            {
                if (m_ReadOnlyNewCategoryLogMessages == null)
                {
                    // Wraps only the messages not found in the predecessor session.
                    m_ReadOnlyNewCategoryLogMessages = ReadOnlyCategoryLogMessageCollection.WrapObjects(m_NewCategoryLogMessages);
                }

                return m_ReadOnlyNewCategoryLogMessages;
            }
        }

        public Garvatec.Analyst.Data.IClassLogMessageCollection NewIssuesByClass
        {
            get
            {
                if (m_ReadOnlyNewClassLogMessages == null)
                {
                    m_ReadOnlyNewClassLogMessages = ReadOnlyClassLogMessageCollection.WrapObjects(m_NewClassLogMessages);
                }

                return m_ReadOnlyNewClassLogMessages;
            }
        }
        #endregion
    }
}
