/*
 * Collects the distinct values that one property of TItem takes over a set of items, with the
 * property found by reflection when the list is made. The owning list calls Rebuild with its items
 * whenever they change, which replaces the whole value list; callers then read Count or enumerate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Garvatec
{
    /// <summary>
    /// The distinct values that one property takes over the items of a list.
    /// </summary>
    public class DistinctValueList<TItem, TValue> : IEnumerable<TValue> where TValue : class
    {
        private readonly PropertyInfo m_Property;
        private readonly bool m_Sort;
        private readonly bool m_IncludeNull;
        private readonly IEqualityComparer<TValue> m_Comparer;
        private readonly IComparer<TValue> m_SortComparer;
        private List<TValue> m_Values = new List<TValue>();

        public DistinctValueList(string propertyName, bool sort, bool includeNull, IEqualityComparer<TValue> comparer, IComparer<TValue> sortComparer)
        {
            // Only a public property of that name is found, and a missing one fails here rather
            // than at the first Rebuild.
            m_Property = typeof(TItem).GetProperty(propertyName);
            if (m_Property == null)
                throw new ArgumentException(typeof(TItem).Name + " has no property " + propertyName, nameof(propertyName));

            m_Sort = sort;
            m_IncludeNull = includeNull;
            m_Comparer = comparer ?? EqualityComparer<TValue>.Default;
            m_SortComparer = sortComparer ?? Comparer<TValue>.Default;
        }

        public int Count
        {
            get { return m_Values.Count; }
        }

        internal void Rebuild(IEnumerable<TItem> items)
        {
            HashSet<TValue> seen = new HashSet<TValue>(m_Comparer);
            List<TValue> values = new List<TValue>();
            bool haveNull = false;
            foreach (TItem item in items)
            {
                // The value is cast to TValue, so a property of another type throws here. Nulls
                // bypass the set: at most one null is kept, and only when includeNull was given.
                TValue value = (TValue)m_Property.GetValue(item, null);
                if (value == null)
                {
                    if (m_IncludeNull && !haveNull)
                    {
                        haveNull = true;
                        values.Add(null);
                    }
                }
                else if (seen.Add(value))
                {
                    values.Add(value);
                }
            }

            // Without sorting, values keep first-seen order: items giving b, null, a, b yield b,
            // null, a with nulls included. Sorting puts null first, giving null, a, b.
            if (m_Sort)
                values.Sort((x, y) => x == null ? (y == null ? 0 : -1) : y == null ? 1 : m_SortComparer.Compare(x, y));

            // A new list is swapped in, so an enumeration already running over the old one is not
            // disturbed.
            m_Values = values;
        }

        public IEnumerator<TValue> GetEnumerator()
        {
            return m_Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
