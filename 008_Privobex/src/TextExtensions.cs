using System.IO;

namespace Privobex
{
    public static class TextExtensions
    {
        /// <summary>
        /// The text cut to at most <paramref name="maxLength"/> characters.
        /// </summary>
        public static string Truncate(this string value, int maxLength) => value == null || value.Length <= maxLength ? value : value[..maxLength];

        /// <summary>
        /// Writes what is left of the reader to the writer.
        /// </summary>
        public static void CopyTo(this TextReader reader, TextWriter writer)
        {
            var buffer = new char[8192];
            int read;
            while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                writer.Write(buffer, 0, read);
        }
    }
}
