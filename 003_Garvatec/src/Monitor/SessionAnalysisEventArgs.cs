/*
 * Carries what SessionAnalyzer hands to handlers of its BuiltInAnalysisComplete and
 * AnalysisComplete events: the analyzer, repository data provider, session, and the new category
 * and class log message collections. Every value is set once by the internal constructor and is
 * read-only afterwards.
 */
using System;

using Garvatec.Data;
using ISession=Garvatec.Analyst.Data.ISession;
using ICategoryLogMessageCollection = Garvatec.Analyst.Data.ICategoryLogMessageCollection;
using IClassLogMessageCollection = Garvatec.Analyst.Data.IClassLogMessageCollection;

namespace Garvatec.Monitor
{
    internal class SessionAnalysisEventArgs : EventArgs
    {
        internal SessionAnalysisEventArgs(SessionAnalyzer analyzer, IRepositoryAnalysisDataProvider repository,
            ISession session, long lastSequence, ICategoryLogMessageCollection newCategoryLogMessages,
            IClassLogMessageCollection newClassLogMessages)
        {
            Analyzer = analyzer;
            Repository = repository;
            Session = session;
            LastSequence = lastSequence;
            NewCategoryLogMessages = newCategoryLogMessages;
            NewClassLogMessages = newClassLogMessages;
        }

        public IRepositoryAnalysisDataProvider Repository { get; private set; }

        public SessionAnalyzer Analyzer { get; private set; }

        public ISession Session { get; private set; }

        /// <summary>
        /// Holds the sequence returned by ResetSessionAnalysis; the analyzer counts a message as
        /// new only when this is above zero and the message's Sequence is greater.
        /// </summary>
        public long LastSequence { get; private set; }

        public ICategoryLogMessageCollection NewCategoryLogMessages { get; private set; }

        public IClassLogMessageCollection NewClassLogMessages { get; private set; }
    }
}
