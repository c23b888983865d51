/*
 * Holds the grouped per-class messages built from a session's log as a read-only list. WrapObjects
 * takes a dictionary whose keys and values are the same ClassLogMessage. Since ClassLogMessage
 * equality compares severity and ignores case on class name and caption, each group is listed
 * once. The mutating members are obsolete as errors so that calling them fails at compile time.
 * Their bodies reach ReadOnlyCollection's explicit members, which reject them at run time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;

using Garvatec.Analyst.Data;

namespace Garvatec.Monitor.AddIn.Internal
{
    /// <summary>
    /// A read-only collection of class specific messages.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
    internal class ReadOnlyClassLogMessageCollection : ReadOnlyCollection<IClassLogMessage>, IClassLogMessageCollection
    {
        #region Private Constructors

        /// <summary>
        /// Internal, so library code can also wrap a prepared list without going through
        /// WrapObjects.
        /// </summary>
        internal ReadOnlyClassLogMessageCollection(IList<IClassLogMessage> messages)
            : base(messages)
        {
        }

        #endregion Private Constructors

        #region Public Methods

        /// <summary>
        /// Unsupported.
        /// </summary>
        [Obsolete("Not a valid operation.  This is a read-only collection.", true)]
        public new void Clear()
        {
            ((ICollection<IClassLogMessage>)this).Clear();
        }

        /// <summary>
        /// Unsupported.
        /// </summary>
        [Obsolete("Not a valid operation.  This is a read-only collection.", true)]
        public new void Add(IClassLogMessage item)
        {
            ((ICollection<IClassLogMessage>)this).Add(item);
        }

        /// <summary>
        /// Unsupported.
        /// </summary>
        [Obsolete("Not a valid operation.  This is a read-only collection.", true)]
        public new void Remove(IClassLogMessage item)
        {
            ((ICollection<IClassLogMessage>)this).Remove(item);
        }


        /// <summary>
        /// Unsupported.
        /// </summary>
        [Obsolete("Not a valid operation.  This is a read-only collection.", true)]
        public new void Insert(int index, IClassLogMessage item)
        {
            ((IList<IClassLogMessage>)this).Insert(index, item);
        }

        /// <summary>
        /// Unsupported.
        /// </summary>
        [Obsolete("Not a valid operation.  This is a read-only collection.", true)]
        public new void RemoveAt(int index)
        {
            ((IList<IClassLogMessage>)this).RemoveAt(index);
        }
        #endregion Methods

        #region Internal Methods

        /// <summary>
        /// Wraps the specified log message list in a read-only list that is strongly typed as Garvatec.Analyst.LogMessage.
        /// </summary>
        internal static ReadOnlyClassLogMessageCollection WrapObjects(Dictionary<ClassLogMessage, ClassLogMessage> messages)
        {
            // Sized to the entry count so that CopyTo fills the whole array with no null slots
            // left over.
            ClassLogMessage[] messageList = new ClassLogMessage[messages.Count];
            // The resulting order is whatever the dictionary enumerates, with no sort applied.
            messages.Values.CopyTo(messageList, 0);

            // Array covariance lets the ClassLogMessage array serve as IList of IClassLogMessage.
            return new ReadOnlyClassLogMessageCollection(messageList);
        }

        #endregion Internal Methods
    }
}
