using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;

using Garvatec.Analyst.Data;

namespace Garvatec.Monitor.AddIn.Internal
{
    /// <summary>
    /// A read-only collection of aggregate log messages, subclass of ReadOnlyCollection of LogMessage.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "By definition a the nature of a collection, highly coupled.")]
    internal class ReadOnlyLogMessageCollection : ReadOnlyCollection<ILogMessage>, ILogMessageCollection
    {
        /// <summary>
        /// Set under m_Lock once the Id lookup has been built. The lookup is then reused for every
        /// keyed access.
        /// </summary>
        private bool m_DictionaryLoaded;
        private readonly object m_Lock = new object();
        private readonly Dictionary<Guid, ILogMessage> m_Dictionary = new Dictionary<Guid, ILogMessage>();

        #region Internal Constructors

        internal ReadOnlyLogMessageCollection(IList<ILogMessage> messages)
            : base(messages)
        {
        }

        #endregion Internal Constructors

        #region Public Methods

        /// <summary>
        /// Unsupported.
        /// </summary>
        [Obsolete("Not a valid operation.  This is a read-only collection.", true)]
        public new void Clear()
        {
            ((ICollection<ILogMessage>)this).Clear();
        }

        /// <summary>
        /// Unsupported.
        /// </summary>
        [Obsolete("Not a valid operation.  This is a read-only collection.", true)]
        public new void Add(ILogMessage item)
        {
            ((ICollection<ILogMessage>)this).Add(item);
        }

        /// <summary>
        /// Unsupported.
        /// </summary>
        [Obsolete("Not a valid operation.  This is a read-only collection.", true)]
        public new void Remove(ILogMessage item)
        {
            ((ICollection<ILogMessage>)this).Remove(item);
        }


        /// <summary>
        /// Unsupported.
        /// </summary>
        [Obsolete("Not a valid operation.  This is a read-only collection.", true)]
        public new void Insert(int index, ILogMessage item)
        {
            ((IList<ILogMessage>)this).Insert(index, item);
        }

        /// <summary>
        /// Unsupported.
        /// </summary>
        [Obsolete("Not a valid operation.  This is a read-only collection.", true)]
        public new void RemoveAt(int index)
        {
            ((IList<ILogMessage>)this).RemoveAt(index);
        }
        #endregion Methods

        #region Internal Methods

        /// <summary>
        /// Wraps the specified log message list in a read-only list that is strongly typed as Garvatec.Analyst.LogMessage.
        /// </summary>
        internal static ReadOnlyLogMessageCollection WrapObjects(ReadOnlySession session, LogMessageCollection messages)
        {
            List<ILogMessage> logMessages = new List<ILogMessage>(messages.Count);

            // One wrapper is made per message, in source order, and each builds its exception
            // chain when it is created.
            foreach (LogMessage message in messages)
            {
                logMessages.Add(new ReadOnlyLogMessage(session, message));
            }

            return new ReadOnlyLogMessageCollection(logMessages);
        }

        #endregion Internal Methods

        #region Public Properties

        /// <summary>
        /// Gets a log message object by message Id.
        /// </summary>
        public ILogMessage this[Guid key]
        {
            get
            {
                // A key with no matching message makes the dictionary throw KeyNotFoundException.
                EnsureDictionaryLoaded();

                return m_Dictionary[key];
            }
        }

        #endregion Public Properties

        #region Private Members

        /// <summary>
        /// If we haven't already, load up the dictionary object.  Only done when 
        /// needed, to save time and memory
        /// </summary>
        private void EnsureDictionaryLoaded()
        {
            // The lock keeps two concurrent first lookups from filling the dictionary at the same
            // time.
            lock (m_Lock)
            {
                if (m_DictionaryLoaded)
                    return;

                m_DictionaryLoaded = true;

                // Items is the wrapped list. Dictionary.Add throws ArgumentException if two
                // messages share an Id.
                foreach (ILogMessage message in Items)
                {
                    m_Dictionary.Add(message.Id, message);
                }
            }
        }

        #endregion Private Members
    }
}
