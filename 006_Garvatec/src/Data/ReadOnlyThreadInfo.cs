using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using Garvatec.Analyst.Data;
using Garvatec.Monitor;
using Garvatec.Monitor.AddIn.Internal;

namespace Garvatec.Data
{
    /// <summary>
    /// Implementation of IThreadInfo that is read-only and wraps an existing <see cref="ThreadInfo"/>
    /// </summary>
    [DebuggerDisplay("Id: {ThreadId} {ThreadName}")]
    internal class ReadOnlyThreadInfo : IThreadInfo
    {
        /// <summary>
        /// Held so each wrapper can hand back its read-only session as the owner of every timestamp
        /// rather than the live session the thread came from.
        /// </summary>
        private readonly ReadOnlySession m_Session;
        /// <summary>
        /// Every property reads straight through this reference, so later changes to the wrapped
        /// ThreadInfo show through this wrapper.
        /// </summary>
        private readonly ThreadInfo m_WrappedThreadInfo;

        /// <summary>
        /// Internal so only the read-only wrapping code in this assembly builds these; neither
        /// argument is checked for null.
        /// </summary>
        internal ReadOnlyThreadInfo(ReadOnlySession session, ThreadInfo thread)
        {
            m_Session = session;
            m_WrappedThreadInfo = thread;
        }

        #region IEnvironmentDetail members

        /// <inheritdoc cref="IThreadInfo.Session"/>
        public ISession Session
        {
            get { return m_Session; }
        }

        /// <inheritdoc cref="IThreadInfo.ThreadId"/>
        public int ThreadId { get { return m_WrappedThreadInfo.ThreadId; } }

        /// <inheritdoc cref="IThreadInfo.ThreadName"/>
        public string ThreadName { get { return m_WrappedThreadInfo.ThreadName; } }

        /// <inheritdoc cref="IThreadInfo.DomainId"/>
        public int DomainId { get { return m_WrappedThreadInfo.DomainId; } }

        /// <inheritdoc cref="IThreadInfo.DomainName"/>
        public string DomainName { get { return m_WrappedThreadInfo.DomainName; } }

        /// <inheritdoc cref="IThreadInfo.IsBackground"/>
        public bool IsBackground { get { return m_WrappedThreadInfo.IsBackground; } }

        /// <inheritdoc cref="IThreadInfo.IsThreadPoolThread"/>
        public bool IsThreadPoolThread { get { return m_WrappedThreadInfo.IsThreadPoolThread; } }
        #endregion
    }

    /// <summary>
    /// Implementation of <see cref="IThreadInfoCollection"/> that is read-only.
    /// </summary>
    internal class ReadOnlyThreadInfoCollection : ReadOnlyCollection<IThreadInfo>, IThreadInfoCollection
    {
        #region Constructors

        /// <summary>
        /// Private so instances come only from WrapObjects, which always passes a freshly built
        /// list that no outside code holds.
        /// </summary>
        private ReadOnlyThreadInfoCollection(System.Collections.Generic.IList<IThreadInfo> threads)
            : base(threads)
        {
        }
        #endregion

        #region Methods

        //Note that there's no clear or add or remove - those are technically methods on the list but in this case we don't
        //want to expose them.

        /// <summary>
        /// This is a read-only session so you cannot clear it.
        /// </summary>
        [Obsolete("Not a valid operation.  This is a read-only collection.", true)]
        public void Clear()
        {
            ((ICollection<IThreadInfo>)this).Clear();
        }

        /// <summary>
        /// This is a read-only session so you cannot add to it.
        /// </summary>
        [Obsolete("Not a valid operation.  This is a read-only collection.", true)]
        public void Add(IThreadInfo item)
        {
            ((ICollection<IThreadInfo>)this).Add(item);
        }

        /// <summary>
        /// This is a read-only session so you cannot remove items from it.
        /// </summary>
        [Obsolete("Not a valid operation.  This is a read-only collection.", true)]
        public void Remove(IThreadInfo item)
        {
            ((ICollection<IThreadInfo>)this).Remove(item);
        }

        /// <summary>
        /// This is a read-only session so you cannot insert items into it.
        /// </summary>
        [Obsolete("Not a valid operation.  This is a read-only collection.", true)]
        public void Insert(int index, IThreadInfo item)
        {
            ((IList<IThreadInfo>)this).Insert(index, item);
        }

        /// <summary>
        /// This is a read-only session so you cannot remove items from it.
        /// </summary>
        [Obsolete("Not a valid operation.  This is a read-only collection.", true)]
        public void RemoveAt(int index)
        {
            ((IList<IThreadInfo>)this).RemoveAt(index);
        }
        #endregion

        /// <summary>
        /// Create a new ReadOnlyThreadInfoCollection which wraps a collection of ThreadInfo objects but will present them through
        /// illegal operations (like adding or removing).
        /// </summary>
        /// <param name="session">The session this thread info collection represents - which means the source of all timestamps.</param>
        /// <param name="threads">The collection of thread info to wrap</param>
        /// <returns></returns>
        /// <remarks>Copying the collection so changes to the base don't show through is unnecessary since this is a read-only collection.</remarks>
        internal static ReadOnlyThreadInfoCollection WrapObjects(ReadOnlySession session, ThreadInfoCollection threads)
        {
            // Sized to the source count so the list never grows while filling; the wrappers are
            // built eagerly, one per thread.
            System.Collections.Generic.List<IThreadInfo> wrappedObjects = new System.Collections.Generic.List<IThreadInfo>(threads.Count);

            // Order of the source collection is kept, so index positions match the wrapped
            // ThreadInfoCollection.
            foreach (ThreadInfo thread in threads)
            {
                wrappedObjects.Add(new ReadOnlyThreadInfo(session, thread));
            }

            // ReadOnlyCollection rejects Add, Remove, Clear and Insert through its interfaces, so
            // the wrapper list cannot change after this point.
            return new ReadOnlyThreadInfoCollection(wrappedObjects);
        }
    }
}
