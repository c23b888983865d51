using System;
using System.Collections.Generic;

namespace Garvatec
{
    /// <summary>
    /// Compares strings with a string comparer, taking null and empty as the same value.
    /// </summary>
    public class NullOrEmptyStringComparer : IEqualityComparer<string>
    {
        public static readonly NullOrEmptyStringComparer OrdinalIgnoreCase = new NullOrEmptyStringComparer(StringComparer.OrdinalIgnoreCase);

        private readonly StringComparer m_Comparer;

        private NullOrEmptyStringComparer(StringComparer comparer)
        {
            m_Comparer = comparer;
        }

        public bool Equals(string x, string y)
        {
            return m_Comparer.Equals(x ?? string.Empty, y ?? string.Empty);
        }

        public int GetHashCode(string obj)
        {
            return m_Comparer.GetHashCode(obj ?? string.Empty);
        }
    }
}
