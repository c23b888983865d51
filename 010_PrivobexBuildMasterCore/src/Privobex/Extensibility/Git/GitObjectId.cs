using System;
using System.Globalization;

namespace Privobex.Extensibility.Git
{
    /// <summary>
    /// The 20-byte SHA-1 id of a git object; written as 40 lowercase hex digits.
    /// </summary>
    public readonly struct GitObjectId : IEquatable<GitObjectId>
    {
        private const int Length = 20;
        private readonly byte[] bytes;

        public GitObjectId(byte[] bytes)
        {
            ArgumentNullException.ThrowIfNull(bytes);
            if (bytes.Length != Length)
                throw new ArgumentException("A git object id is 20 bytes long.", nameof(bytes));

            this.bytes = (byte[])bytes.Clone();
        }
        public GitObjectId(string hash) : this(TryParseBytes(hash) ?? throw new FormatException($"\"{hash}\" is not a 40-digit hex git object id."))
        {
        }

        public static bool TryParse(string s, out GitObjectId id)
        {
            var bytes = TryParseBytes(s);
            id = bytes == null ? default : new GitObjectId(bytes);
            return bytes != null;
        }

        public byte[] ToArray() => (byte[])(this.bytes ?? new byte[Length]).Clone();

        public bool Equals(GitObjectId other) => this.ToArray().AsSpan().SequenceEqual(other.ToArray());
        public override bool Equals(object obj) => obj is GitObjectId other && this.Equals(other);
        public override int GetHashCode() => this.bytes == null ? 0 : BitConverter.ToInt32(this.bytes, 0);
        public static bool operator ==(GitObjectId a, GitObjectId b) => a.Equals(b);
        public static bool operator !=(GitObjectId a, GitObjectId b) => !a.Equals(b);

        public override string ToString() => Convert.ToHexStringLower(this.bytes ?? new byte[Length]);
        /// <summary>"s" gives the short form (the first 7 hex digits); any other format the full 40.</summary>
        public string ToString(string format) => format == "s" ? this.ToString()[..7] : this.ToString();

        private static byte[] TryParseBytes(string s)
        {
            if (s == null || s.Length != Length * 2)
                return null;

            var bytes = new byte[Length];
            for (int i = 0; i < Length; i++)
            {
                if (!byte.TryParse(s.AsSpan(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
                    return null;
            }

            return bytes;
        }
    }
}
