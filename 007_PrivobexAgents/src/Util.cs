/*
 * Moves SecureString values through a BinaryWriter and BinaryReader as a length-prefixed byte
 * block, with -1 marking null. Both directions clear their temporary plain-text char and byte
 * arrays in finally blocks. Writing also zeroes and frees the unmanaged copy of the string. A
 * reader must use the same encoding as the writer, because the prefix counts encoded bytes, not
 * characters.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading.Tasks;

#nullable enable

namespace Privobex.Agents
{
    internal static class Util
    {
        public static Task CompletedTask => Task.CompletedTask;

        /// <summary>
        /// Writes the byte count of the encoded value (-1 for null) followed by the bytes.
        /// </summary>
        public static void WriteSecureString(SecureString? value, Encoding encoding, BinaryWriter writer)
        {
            if (value == null)
            {
                writer.Write(-1);
                return;
            }

            var chars = new char[value.Length];
            byte[]? bytes = null;
            var ptr = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                Marshal.Copy(ptr, chars, 0, chars.Length);
                bytes = encoding.GetBytes(chars);
                // The prefix is the encoded byte count, not value.Length; for example, two
                // characters in UTF-8 can take up to six bytes.
                writer.Write(bytes.Length);
                writer.Write(bytes);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
                Array.Clear(chars, 0, chars.Length);
                if (bytes != null)
                    Array.Clear(bytes, 0, bytes.Length);
            }
        }
        public static SecureString? ReadSecureString(Encoding encoding, BinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length < 0)
                return null;

            var bytes = reader.ReadBytes(length);
            // ReadBytes returns fewer bytes when the stream ends, so a short block is reported as
            // end of stream rather than decoded.
            if (bytes.Length != length)
                throw new EndOfStreamException();

            var chars = encoding.GetChars(bytes);
            try
            {
                var result = new SecureString();
                foreach (var c in chars)
                    result.AppendChar(c);
                result.MakeReadOnly();
                return result;
            }
            finally
            {
                Array.Clear(bytes, 0, bytes.Length);
                Array.Clear(chars, 0, chars.Length);
            }
        }
    }
}
