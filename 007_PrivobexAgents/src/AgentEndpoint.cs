/*
 * Describes where an agent is reached: a host and port, an optional 16- or 32-byte encryption key,
 * and an optional unique key whose presence switches the endpoint to pull mode. It also converts
 * encryption keys to and from hex text. ParseEncryptionKey accepts either case, and
 * FormatEncryptionKey always produces lowercase, two characters per byte.
 */
using System;
using System.Text;

namespace Privobex.Agents
{
    [Serializable]
    public sealed class AgentEndpoint
    {
        public AgentEndpoint(string hostName, int port) : this(hostName, port, null)
        {
        }
        public AgentEndpoint(string hostName, int port, byte[]? encryptionKey) : this(hostName, port, encryptionKey, null)
        {
        }
        internal AgentEndpoint(string hostName, int port, byte[]? encryptionKey, byte[]? uniqueKey)
        {
            // Validation in the constructor means every instance has a non-blank host, a port from
            // 1 to 65535, and either no key or one of an allowed length. A blank host is reported
            // as ArgumentNullException.
            if (string.IsNullOrWhiteSpace(hostName))
                throw new ArgumentNullException(nameof(hostName));
            if (port <= 0 || port > ushort.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(port));
            if (encryptionKey != null && encryptionKey.Length != 16 && encryptionKey.Length != 32)
                throw new ArgumentException("Encryption key must be 16 or 32 bytes if it is specified.");

            this.HostName = hostName;
            this.Port = port;
            this.EncryptionKey = encryptionKey;
            this.UniqueKey = uniqueKey;
        }

        public string HostName { get; }
        public int Port { get; }
        public byte[]? EncryptionKey { get; }
        public byte[]? UniqueKey { get; }
        /// <summary>
        /// In pull mode, ToString shows "&lt;listener&gt;" instead of the host and port.
        /// </summary>
        public bool PullMode => this.UniqueKey != null;

        public override string ToString() => this.PullMode ? "<listener>" : (this.HostName + ":" + this.Port.ToString());

        public static byte[] ParseEncryptionKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentNullException(nameof(key));
            // 32 or 64 hex characters give a 16- or 32-byte key, matching the lengths the
            // constructor accepts.
            if (key.Length != 32 && key.Length != 64)
                throw new FormatException("Expected 32 or 64 hex characters for encryption key.");

            var result = new byte[key.Length / 2];
            for (int i = 0; i < key.Length; i += 2)
            {
                int first = ParseHexCharacter(key[i]);
                int second = ParseHexCharacter(key[i + 1]);
                // Each pair of characters makes one byte, high nibble first: "3F" gives 3 << 4 |
                // 15 = 63.
                result[i / 2] = (byte)((first << 4) | second);
            }

            return result;
        }

        /// <summary>
        /// Converts an encryption key into a hex string.
        /// </summary>
        /// <param name="key">The key to convert.</param>
        /// <exception cref="ArgumentNullException"><paramref name="key"/> is null.</exception>
        /// <returns>Encryption key encoded as a hexadecimal string.</returns>
        public static string FormatEncryptionKey(byte[] key)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));

            StringBuilder sb = new StringBuilder(key.Length * 2);
            foreach (byte b in key)
            {
                sb.Append(GetHexCharacter(b >> 4));
                sb.Append(GetHexCharacter(b & 0x0F));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Accepts digits and both letter cases; any other character throws FormatException.
        /// </summary>
        private static int ParseHexCharacter(char c)
        {
            if (c >= '0' && c <= '9')
                return c - '0';
            if (c >= 'A' && c <= 'F')
                return c - 'A' + 10;
            if (c >= 'a' && c <= 'f')
                return c - 'a' + 10;
            throw new FormatException("Expected 32 hex characters for encryption key.");
        }

        private static char GetHexCharacter(int n)
        {
            // Values 0–9 map to digits and 10–15 to 'a'–'f'; for example, 11 gives 11 + 'a' - 10 =
            // 'b'.
            return (char)(n < 10 ? n + '0' : n + 'a' - 10);
        }
    }
}
