using System;
using System.Collections.Generic;

namespace Garvatec.Monitor.AddIn.Internal
{
    /// <summary>
    /// A read-only collection of the threads of a session
    /// </summary>
    internal class ReadOnlyThreadInfoCollection : System.Collections.ObjectModel.ReadOnlyCollection<Analyst.Data.IThreadInfo>, Analyst.Data.IThreadInfoCollection
    {
        #region Construction

        /// <summary>
        /// Private constructor - the only way our plug-ins can create us is by calling a get accessor property in
        /// the main system
        /// </summary>
        private ReadOnlyThreadInfoCollection(IList<Analyst.Data.IThreadInfo> threads)
            : base(threads)
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Clear this collection - not a valid operation since the collection is read only.
        /// </summary>
        [Obsolete("Not a valid operation.  This is a read-only collection.", true)]
        public void Clear()
        {
            ((ICollection<Analyst.Data.IThreadInfo>)this).Clear();
        }

        /// <summary>
        /// Add a new thread to this collection - not a valid operation since the collection is read only.
        /// </summary>
        /// <param name="item"></param>
        [Obsolete("Not a valid operation.  This is a read-only collection.", true)]
        public void Add(Analyst.Data.IThreadInfo item)
        {
            ((ICollection<Analyst.Data.IThreadInfo>)this).Add(item);
        }

        /// <summary>
        /// Remove a thread from this collection - not a valid operation since the collection is read only.
        /// </summary>
        /// <param name="item"></param>
        [Obsolete("Not a valid operation.  This is a read-only collection.", true)]
        public void Remove(Analyst.Data.IThreadInfo item)
        {
            ((ICollection<Analyst.Data.IThreadInfo>)this).Remove(item);
        }

        /// <summary>
        /// Insert a new thread into this collection - not a valid operation since the collection is read only.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="item"></param>
        [Obsolete("Not a valid operation.  This is a read-only collection.", true)]
        public void Insert(int index, Analyst.Data.IThreadInfo item)
        {
            ((IList<Analyst.Data.IThreadInfo>)this).Insert(index, item);
        }

        /// <summary>
        /// Remove a thread at one of the specific indexes - not a valid operation since the collection is read only.
        /// </summary>
        /// <param name="index"></param>
        [Obsolete("Not a valid operation.  This is a read-only collection.", true)]
        public void RemoveAt(int index)
        {
            ((IList<Analyst.Data.IThreadInfo>)this).RemoveAt(index);
        }

        #endregion

        /// <summary>
        /// Wrap our internal list of threads into a plug-in readable form.  The threads are also wrapped into
        /// read-only form as well.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="threads">The original list of threads to wrap</param>
        /// <returns>A read-only list of threads with only the plug-in publicly visible classes and APIs exposed on the interface.</returns>
        internal static ReadOnlyThreadInfoCollection WrapObjects(ReadOnlySession session, ThreadInfoCollection threads)
        {
            // Presized to the source count. It holds one wrapper per source thread, in the source
            // order.
            List<Analyst.Data.IThreadInfo> externalList = new List<Analyst.Data.IThreadInfo>(threads.Count);

            // The source is enumerated once here, so threads added to it later don't appear in the
            // returned collection. An empty source gives an empty collection.
            foreach(ThreadInfo thread in threads)
            {
                externalList.Add(new ReadOnlyThreadInfo(session, thread));
            }

            // ReadOnlyCollection wraps externalList without copying it. No other reference to
            // externalList leaves this method, so the result cannot change.
            return new ReadOnlyThreadInfoCollection(externalList);
        }
    }
}
