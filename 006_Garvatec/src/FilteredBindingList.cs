using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace Garvatec
{
    /// <summary>
    /// A binding list that holds the items of a source list that match a filter (or, without a source,
    /// its own items). With getUpdates it follows the source's later changes.
    /// </summary>
    public class FilteredBindingList<T> : BindingListEx<T>
    {
        private readonly BindingListEx<T> m_DataSource;
        private readonly Predicate<T> m_Filter;
        private readonly object[] m_Args;
        private readonly List<Action<IEnumerable<T>>> m_ValueLists = new List<Action<IEnumerable<T>>>();

        protected FilteredBindingList(BindingListEx<T> dataSource, Predicate<T> filter, bool getUpdates, params object[] args)
        {
            m_DataSource = dataSource;
            m_Filter = filter;
            m_Args = args;

            if (dataSource == null)
                return;

            foreach (T item in dataSource)
            {
                if (Matches(item))
                    Add(item);
            }

            if (getUpdates)
                dataSource.ListChanged += DataSource_ListChanged;
        }

        /// <summary>
        /// A list of the same kind over this one, following its changes.
        /// </summary>
        public FilteredBindingList<T> Clone(Predicate<T> filter)
        {
            return Create(filter, true);
        }

        /// <summary>
        /// A list of the same kind with the matching items as they are now.
        /// </summary>
        public FilteredBindingList<T> Find(Predicate<T> filter)
        {
            return Create(filter, false);
        }

        /// <summary>
        /// Keeps the value list up to date with this list's items.
        /// </summary>
        protected void Register<TValue>(DistinctValueList<T, TValue> valueList) where TValue : class
        {
            m_ValueLists.Add(valueList.Rebuild);
            valueList.Rebuild(this);
        }

        protected override void OnListChanged(ListChangedEventArgs e)
        {
            foreach (Action<IEnumerable<T>> rebuild in m_ValueLists)
                rebuild(this);

            base.OnListChanged(e);
        }

        private bool Matches(T item)
        {
            return m_Filter == null || m_Filter(item);
        }

        private FilteredBindingList<T> Create(Predicate<T> filter, bool getUpdates)
        {
            return (FilteredBindingList<T>)Activator.CreateInstance(GetType(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new object[] { this, filter, getUpdates, m_Args }, null);
        }

        private void DataSource_ListChanged(object sender, ListChangedEventArgs e)
        {
            // The source may change on another thread: the list changes under its SyncRoot, which
            // derived lists lock to read it.
            lock (((ICollection)this).SyncRoot)
            switch (e.ListChangedType)
            {
                case ListChangedType.ItemAdded:
                    T added = m_DataSource[e.NewIndex];
                    if (Matches(added))
                        Add(added);
                    break;
                case ListChangedType.ItemChanged:
                    T changed = m_DataSource[e.NewIndex];
                    int index = IndexOf(changed);
                    if (index >= 0 && !Matches(changed))
                        RemoveAt(index);
                    else if (index >= 0)
                        ResetItem(index);
                    else if (Matches(changed))
                        Add(changed);
                    break;
                default:
                    // deletions and resets: take the source's matching items again
                    RaiseListChangedEvents = false;
                    try
                    {
                        ClearItems();
                        foreach (T item in m_DataSource)
                        {
                            if (Matches(item))
                                Add(item);
                        }
                    }
                    finally
                    {
                        RaiseListChangedEvents = true;
                    }
                    ResetBindings();
                    break;
            }
        }
    }
}
