using System;
using System.Collections;
using System.Collections.Generic;

namespace Garvatec.Server.Client
{
    /// <summary>
    /// A collection of live sessions
    /// </summary>
    public class LiveSessionCollection
        : FilteredBindingList<LiveSession>
    {
        internal LiveSessionCollection(BindingListEx<LiveSession> dataSource, Predicate<LiveSession> filter,
                                       bool getUpdates, params object[] args)
            : base(dataSource, filter, getUpdates, args)
        {
        }

        /// <summary>
        /// The object used to lock access to this collection
        /// </summary>
        public object SyncLock
        {
            // The list's SyncRoot: the base class holds it while it takes the data source's changes,
            // and the ID lookups below take it too.
            get { return ((ICollection)this).SyncRoot; }
        }

        /// <summary>
        /// Find the live session with the given ID or null if it's not in the collection
        /// </summary>
        public LiveSession this[Guid sessionId]
        {
            get
            {
                lock (SyncLock)
                {
                    foreach (LiveSession session in Items)
                    {
                        if (session.Id == sessionId)
                            return session;

                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// Remove the session with the given ID
        /// </summary>
        public void Remove(Guid sessionId)
        {
            // Matches are gathered first and removed afterwards, under the same lock, as the list
            // can't change while it is enumerated.
            List<LiveSession> toBeRemoved = new List<LiveSession>();

            lock (SyncLock)
            {
                foreach (LiveSession session in Items)
                {
                    if (session.Id == sessionId)
                        toBeRemoved.Add(session);
                }

                foreach (LiveSession session in toBeRemoved)
                {
                    // Every entry with a matching ID is removed, so duplicates are cleared too.
                    Remove(session);
                }
            }
        }

        /// <summary>
        /// Get the session with the given ID
        /// </summary>
        /// <returns>True if found, False if it wasn't found.</returns>
        public bool TryGetValue(Guid sessionId, out LiveSession session)
        {
            session = null;
            lock (SyncLock)
            {
                // This is a linear search, so each lookup costs time in proportion to the size of
                // the collection.
                foreach (LiveSession item in Items)
                {
                    if (item.Id == sessionId)
                    {
                        session = item;
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
