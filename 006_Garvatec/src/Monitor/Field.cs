using System.Collections.Generic;

namespace Garvatec.Monitor
{
    /// <summary>
    /// Sets a field under a lock and tells whether its value changed.
    /// </summary>
    public static class Field<T>
    {
        public static bool SetValue(object lockObject, ref T field, T value)
        {
            lock (lockObject)
            {
                if (EqualityComparer<T>.Default.Equals(field, value))
                    return false;

                field = value;
                return true;
            }
        }
    }
}
