using System;
using System.Collections.Generic;

namespace Garvatec.Monitor
{
    /// <summary>
    /// Hands out one shared string object for equal strings, so many copies of the same value
    /// (product names, host names) take the memory of one while any of them is in use.
    /// </summary>
    public static class StringReference
    {
        private static readonly Dictionary<string, WeakReference> s_Strings = new Dictionary<string, WeakReference>(StringComparer.Ordinal);

        public static string GetReference(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            lock (s_Strings)
            {
                WeakReference reference;
                if (s_Strings.TryGetValue(value, out reference))
                {
                    string shared = reference.Target as string;
                    if (shared != null)
                        return shared;
                }

                s_Strings[value] = new WeakReference(value);
                return value;
            }
        }
    }
}
