/*
 * Holds a 32-byte symmetric key as a value type, with a Base64 text form, equality over its bytes,
 * random generation and parsing. A default instance has null Data, which ToString and GetHashCode
 * treat as an empty string and 0.
 */
using System;
using System.Security.Cryptography;

namespace Privobex.ServiceMessaging
{
    public readonly struct EncryptionKey : IEquatable<EncryptionKey>
    {
        /// <summary>
        /// The array is stored as given, not copied, so later changes to it show through this key.
        /// </summary>
        public EncryptionKey(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            if (data.Length != 32)
                throw new ArgumentException("Encryption key must be 32 bytes long.");

            this.Data = data;
        }

        public byte[] Data { get; }

        public override string ToString()
        {
            if (Data == null)
                return string.Empty;

            return Convert.ToBase64String(this.Data);
        }
        public override int GetHashCode()
        {
            if (Data == null)
                return 0;

            return AH.GetHashCode(Data);
        }
        public bool Equals(EncryptionKey other)
        {
            return AH.Equals(this.Data, other.Data);
        }
        public override bool Equals(object obj)
        {
            if (obj is EncryptionKey other)
                return this.Equals(other);
            else
                return false;
        }

        public static EncryptionKey Generate()
        {
            using (var provider = RandomNumberGenerator.Create())
            {
                var data = new byte[32];
                provider.GetBytes(data);
                return new EncryptionKey(data);
            }
        }
        /// <summary>
        /// Null, empty or blank text throws ArgumentNullException, invalid Base64 throws
        /// FormatException, and a decoded length other than 32 throws ArgumentException from the
        /// constructor.
        /// </summary>
        public static EncryptionKey Parse(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                throw new ArgumentNullException(nameof(s));

            return new EncryptionKey(Convert.FromBase64String(s));
        }
        /// <summary>
        /// Blank text, invalid Base64 or a decoded length other than 32 give false and the default
        /// key. A 44-character Base64 string decodes to exactly 32 bytes.
        /// </summary>
        public static bool TryParse(string s, out EncryptionKey key)
        {
            if (!string.IsNullOrWhiteSpace(s))
            {
                try
                {
                    var data = Convert.FromBase64String(s);
                    if (data.Length == 32)
                    {
                        key = new EncryptionKey(data);
                        return true;
                    }
                }
                catch
                {
                }
            }

            key = default;
            return false;
        }
    }
}
