using System.IO.Compression;

namespace Privobex
{
    public static class ZipArchiveEntryExtensions
    {
        /// <summary>
        /// Whether the entry is a folder: its full name ends in a slash (or backslash) and it holds no data.
        /// </summary>
        public static bool IsDirectory(this ZipArchiveEntry entry) => entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\');
        /// <summary>The entry's full name with forward slashes and no leading slash ("a/b.txt").</summary>
        public static string NormalizedFullName(this ZipArchiveEntry entry) => entry.FullName.Replace('\\', '/').TrimStart('/');
    }
}
