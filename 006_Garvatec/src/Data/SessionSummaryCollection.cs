using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using Garvatec.Analyst.Data;
using Garvatec.Monitor;

namespace Garvatec.Data
{
    /// <summary>
    /// A collection of sessions and the filtering mechanism for them
    /// </summary>
    public class SessionSummaryCollection : FilteredBindingList<ISessionSummary>, ISessionSummaryCollection
    {
        /// <summary>
        /// The log category used for messages from this collection
        /// </summary>
        public const string LogCategory = "Loupe.Repository";

        private readonly UserDataPreferences m_DataPreferences;
        /// <summary>
        /// Id index over Items kept in step by OnListChanged and RemoveItem; reassigned on reset,
        /// so it is not readonly.
        /// </summary>
        private Dictionary<Guid, ISessionSummary> m_Dictionary = new Dictionary<Guid, ISessionSummary>();

        #region Constructors

        private SessionSummaryCollection(BindingListEx<ISessionSummary> dataSource, Predicate<ISessionSummary> filter,
            bool getUpdates, params object[] args)
            : base(dataSource, filter, getUpdates, args)
        {
            // The first extra argument is taken as preferences only if it has that type; otherwise
            // preferences stay null.
            if ((args != null) && (args.Length > 0))
                m_DataPreferences = args[0] as UserDataPreferences;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets the data preferences
        /// </summary>
        /// <value>The data preferences.</value>
        public UserDataPreferences DataPreferences
        {
            get { return m_DataPreferences; }
        }
        #endregion

        #region Public Methods

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #region IDictionary<Guid,ISessionSummary> Members

        /// <inheritdoc cref="IDictionary{TKey,TValue}.IsReadOnly" />
        public bool IsReadOnly
        {
            get { return false; } 
        }

        /// <inheritdoc cref="IDictionary{TKey,TValue}.Contains" />
        public bool Contains(Guid key)
        {
            return m_Dictionary.ContainsKey(key);
        }

        /// <inheritdoc cref="ISessionSummaryCollection.Find"/>
        ISessionSummary ISessionSummaryCollection.Find(Predicate<ISessionSummary> match)
        {
            // Both search members throw, so callers must use the Find returning
            // SessionSummaryCollection instead.
            throw new NotImplementedException("Searching Session Summary Collections is not yet implemented");
        }

        /// <inheritdoc cref="ISessionSummaryCollection.FindAll"/>
        public ISessionSummaryCollection FindAll(Predicate<ISessionSummary> match)
        {
            throw new NotImplementedException("Searching Session Summary Collections is not yet implemented");
        }

        /// <inheritdoc cref="IDictionary{TKey,TValue}.TryGetValue" />
        public bool TryGetValue(Guid key, out ISessionSummary item)
        {
            return m_Dictionary.TryGetValue(key, out item);
        }

        /// <inheritdoc cref="IDictionary{TKey,TValue}.Remove" />
        public bool Remove(Guid key)
        {
            ISessionSummary item;
            if (m_Dictionary.TryGetValue(key, out item))
            {
                // Goes through the list removal so RemoveItem drops the id from the dictionary
                // too.
                Remove(item);
                return true;
            }

            return false;
        }

        /// <inheritdoc cref="IList{T}.this" />
        ISessionSummary IList<ISessionSummary>.this[int index]
        {
            get { return this[index]; }
            // Setting by index is refused because it would bypass the dictionary update done on
            // add and remove.
            set { throw new NotSupportedException("Updated items by index is not supported."); }
        }

        /// <inheritdoc cref="IDictionary{TKey,TValue}.this" />
        public ISessionSummary this[Guid key]
        {
            // Throws KeyNotFoundException for an unknown id; use TryGetValue when the id may be
            // absent.
            get { return m_Dictionary[key]; }
        }

        /// <summary>
        /// Clone this collection without any filtering.
        /// </summary>
        public new SessionSummaryCollection Clone()
        {
            // Casts assume the base Clone and Find build the same concrete type through the
            // private constructor.
            return (SessionSummaryCollection)base.Clone(null);
        }

        /// <summary>
        /// Clone this collection with the specified filter.
        /// </summary>
        /// <param name="filter"></param>
        public new SessionSummaryCollection Clone(Predicate<ISessionSummary> filter)
        {
            return (SessionSummaryCollection)base.Clone(filter);
        }

        /// <summary>
        /// Apply a filter to this collection.
        /// </summary>
        /// <param name="filter"></param>
        public new SessionSummaryCollection Find(Predicate<ISessionSummary> filter)
        {
            return (SessionSummaryCollection)base.Find(filter);
        }
        #endregion

        #endregion

        #region Value Lists

        /// <summary>
        /// A unique list of the product names referenced by this collection.
        /// </summary>
        public DistinctValueList<ISessionSummary, string> Products
        {
            get
            {
                // Each value list is created on first read and registered then, so it tracks
                // changes only from that point.
                if (m_Products == null)
                    m_Products = CreateValueList<string>("Product", false);

                return m_Products;
            }
        }
        private DistinctValueList<ISessionSummary, string> m_Products;

        /// <summary>
        /// A unique list of the application names referenced by this collection.
        /// </summary>
        public DistinctValueList<ISessionSummary, string> Applications
        {
            get
            {
                if (m_Applications == null)
                    m_Applications = CreateValueList<string>("Application", false);

                return m_Applications;
            }
        }
        private DistinctValueList<ISessionSummary, string> m_Applications;

        /// <summary>
        /// A unique list of the application versions referenced by this collection.
        /// </summary>
        public DistinctValueList<ISessionSummary, Version> ApplicationVersions
        {
            get
            {
                if (m_ApplicationVersions == null)
                    m_ApplicationVersions = CreateValueList<Version>("ApplicationVersion", false);

                return m_ApplicationVersions;
            }
        }
        private DistinctValueList<ISessionSummary, Version> m_ApplicationVersions;

        /// <summary>
        /// A unique list of the host names referenced by this collection.
        /// </summary>
        public DistinctValueList<ISessionSummary, string> HostNames
        {
            get
            {
                if (m_HostNames == null)
                    m_HostNames = CreateValueList<string>("HostName", false);

                return m_HostNames;
            }
        }
        private DistinctValueList<ISessionSummary, string> m_HostNames;

        /// <summary>
        /// A unique list of the environments referenced by this collection.
        /// </summary>
        public DistinctValueList<ISessionSummary, string> Environments
        {
            get
            {
                // Environment and promotion level count null as a value; product, application and
                // host name do not.
                if (m_Environments == null)
                    m_Environments = CreateValueList<string>("Environment", true);

                return m_Environments;
            }
        }
        private DistinctValueList<ISessionSummary, string> m_Environments;

        /// <summary>
        /// A unique list of the promotion levels referenced by this collection.
        /// </summary>
        public DistinctValueList<ISessionSummary, string> PromotionLevels
        {
            get
            {
                if (m_PromotionLevels == null)
                    m_PromotionLevels = CreateValueList<string>("PromotionLevel", true);

                return m_PromotionLevels;
            }
        }
        private DistinctValueList<ISessionSummary, string> m_PromotionLevels;
        #endregion

        /// <summary>
        /// Gets a copy of the internal dictionary which can be manipulated without causing complications
        /// </summary>
        public Dictionary<Guid, ISessionSummary> DisconnectedClone()
        {
            // Shallow copy: the dictionary can be changed freely, but the summaries inside are the
            // same objects.
            return new Dictionary<Guid, ISessionSummary>(m_Dictionary);
        }

        #region Protected Methods

        /// <summary>
        /// Create a new sample value list and register it with the collection so that it's event handlers will
        /// be notified of changes in the collection.  See the implementation in this class for an example.
        /// </summary>
        /// <typeparam name="T">The type of the field this value list tracks</typeparam>
        /// <param name="propertyName">The name of the field (or property) that this value list should map within a sample</param>
        /// <param name="includeNull">True to include null as a distinct value in the list, false to exclude</param>
        protected virtual DistinctValueList<ISessionSummary, T> CreateValueList<T>(string propertyName, bool includeNull) where T : class, IEquatable<T>, IComparable<T>
        {
            DistinctValueList<ISessionSummary, T> valueList;

            if (typeof(T) == typeof(string))
            {
                // Strings compare ignoring case; when nulls are included a comparer that treats
                // null and empty as one value is used.
                IEqualityComparer<string> comparer = includeNull ? (IEqualityComparer<string>)NullOrEmptyStringComparer.OrdinalIgnoreCase : StringComparer.OrdinalIgnoreCase;
                // The cast through object is needed because T is known to be string only at run
                // time.
                valueList = new DistinctValueList<ISessionSummary, T>(propertyName, true, includeNull, (IEqualityComparer<T>)(object)comparer, null);
            }
            else
            {
                // Non-string types such as Version always include null and use the list's default
                // comparison.
                valueList = new DistinctValueList<ISessionSummary, T>(propertyName, true, true, null, null);
            }

            Register(valueList);

            return valueList;
        }

        /// <summary>
        /// This is overridden to use the dictionary
        /// </summary>
        /// <param name="index"></param>
        protected override void RemoveItem(int index)
        {
            // The item is read before base removal because afterwards the index points to a
            // different item.
            ISessionSummary session = Items[index];
            m_Dictionary.Remove(session.Id);
            base.RemoveItem(index);
        }

        /// <summary>
        /// This catches ListChanged Events so we can update our dictionary.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnListChanged(ListChangedEventArgs e)
        {
            switch (e.ListChangedType)
            {
                    case ListChangedType.ItemAdded:
                        DictionaryItemAdded(e.NewIndex);
                        break;
                    case ListChangedType.Reset:
                        //Completely refresh what's in the dictionary because it must have had duplicates issues
                        m_Dictionary = Items.Distinct(new CompareSessionsById()).ToDictionary(s => s.Id);
                        // A smaller dictionary means duplicates in Items, which is only logged,
                        // not removed.
                        if (m_Dictionary.Count != Items.Count)
                        {
                            Log.Write(LogMessageSeverity.Warning, LogCategory, "Session summary collection contains duplicate sessions", "While resetting the session summary collection at least one duplicate was found.\r\nFull collection: {0} sessions.\r\nIndexed collection: {1} sessions", Items.Count, m_Dictionary.Count);

                            var duplicateIds = from s in Items
                                               group s by s.Id into g
                                               where g.Count() > 1
                                               select g.Key;

                            foreach (var duplicateId in duplicateIds)
                            {
                                Log.Write(LogMessageSeverity.Verbose, LogCategory, "Duplicate item in base collection", "{0}", duplicateId);
                            }
                        }
                        break;
            }
            // The dictionary is updated before listeners are notified, so handlers already see the
            // new index.
            base.OnListChanged(e);
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Add a newly added item to the dictionary.
        /// </summary>
        /// <param name="newItemIndex"></param>
        private void DictionaryItemAdded(int newItemIndex)
        {
            ISessionSummary session = this[newItemIndex];

            try
            {
                // The indexer overwrites, so a duplicate id replaces the older entry rather than
                // throwing.
                m_Dictionary[session.Id] = session;
            }
            catch
            {
                //Note: do not log because this is one of our own writer log categories and we don't want writer
                //  feedback into itself - it would blow the log file back up.
            }
        }
        #endregion

        /// <summary>
        /// Checks if the sessions collection contains the specified session key
        /// </summary>
        /// <param name="list">The sessions collection to check</param>
        /// <param name="item">The session to look for</param>
        /// <returns></returns>
        public static bool Contains(IList<ISessionSummary> list, ISessionSummary item)
        {
            if (item == null)
            {
                return false;
            }

            // Uses the id index when available; any other list falls back to a linear scan by id.
            ISessionSummaryCollection summaryCollection = list as SessionSummaryCollection;
            if (summaryCollection != null)
            {
                return summaryCollection.Contains(item.Id);
            }

            return list.Any(sessionSummary => sessionSummary.Id == item.Id);
        }

        #region Nested type: CompareSessionsById

        /// <summary>
        /// Custom comparer to check if Sessions contains a key
        /// </summary>
        private class CompareSessionsById : IEqualityComparer<ISessionSummary>
        {
            #region IEqualityComparer<ISessionSummary> Members

            /// <summary>Determines whether the specified objects are equal.</summary>
            /// <returns>true if the specified objects are equal; otherwise, false.</returns>
            /// <param name="x">The first object of type T to compare.</param>
            /// <param name="y">The second object of type T to compare.</param>
            public bool Equals(ISessionSummary x, ISessionSummary y)
            {
                // Sessions are equal by id only; other fields are ignored.
                return (x.Id == y.Id);
            }

            /// <summary>Returns a hash code for the specified object.</summary>
            /// <returns>A hash code for the specified object.</returns>
            /// <param name="obj">The <see cref="T:System.Object"></see> for which a hash code is to be returned.</param>
            public int GetHashCode(ISessionSummary obj)
            {
                return obj.Id.GetHashCode();
            }
            #endregion
        }
        #endregion
    }
}
