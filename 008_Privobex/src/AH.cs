using System;

namespace Privobex
{
    public static class AH
    {
        public static int GetHashCode(byte[] data)
        {
            if (data == null)
                return 0;

            var hash = new HashCode();
            hash.AddBytes(data);
            return hash.ToHashCode();
        }
        public static bool Equals(byte[] a, byte[] b)
        {
            if (a == null || b == null)
                return a == b;

            return a.AsSpan().SequenceEqual(b);
        }
    }
}
