using System;
using System.Collections.Generic;

namespace Privobex.IO
{
    /// <summary>
    /// Path helpers that treat both / and \ as separators, so they work on paths of any agent's platform.
    /// </summary>
    public static class PathEx
    {
        private static readonly char[] Separators = ['/', '\\'];

        /// <summary>
        /// Joins two paths with the separator that <paramref name="path1"/> already uses (\ if it has only backslashes, else /).
        /// </summary>
        public static string Combine(string path1, string path2)
        {
            char separator = path1 != null && path1.Contains('\\') && !path1.Contains('/') ? '\\' : '/';
            return Combine(separator, path1, path2);
        }
        /// <summary>
        /// Joins two paths with <paramref name="separator"/>; an empty part leaves the other as it is.
        /// </summary>
        public static string Combine(char separator, ReadOnlySpan<char> path1, ReadOnlySpan<char> path2)
        {
            if (path1.IsEmpty)
                return path2.ToString();
            if (path2.IsEmpty)
                return path1.ToString();

            return string.Concat(path1.TrimEnd(Separators), [separator], path2.TrimStart(Separators));
        }

        public static string GetFileName(string path)
        {
            if (path == null)
                return null;

            return path[(path.LastIndexOfAny(Separators) + 1)..];
        }
        /// <summary>
        /// Returns the path up to its last separator: "" for a bare name, the root itself for an item directly in a root.
        /// </summary>
        public static string GetDirectoryName(string path)
        {
            if (path == null)
                return null;

            int index = path.LastIndexOfAny(Separators);
            if (index < 0)
                return string.Empty;
            if (index == 0 || (index == 2 && path[1] == ':'))
                return path[..(index + 1)];

            return path[..index];
        }
        /// <summary>
        /// True for paths that start with a separator or a drive (C:).
        /// </summary>
        public static bool IsPathRooted(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            return path[0] is '/' or '\\' || (path.Length >= 2 && char.IsAsciiLetter(path[0]) && path[1] == ':');
        }

        /// <summary>
        /// Writes every separator as <paramref name="separator"/>, drops empty and "." segments, resolves ".."
        /// against the segment before it (never above the root) and drops a trailing separator.
        /// </summary>
        public static string MakeCanonical(string path, char separator)
        {
            if (string.IsNullOrEmpty(path))
                return path;

            var segments = new List<string>();
            foreach (var segment in path.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
            {
                if (segment == ".")
                    continue;

                if (segment == ".." && segments.Count > 0 && segments[^1] != "..")
                {
                    bool isDrive = segments.Count == 1 && segments[0].Length == 2 && segments[0][1] == ':';
                    if (!isDrive)
                        segments.RemoveAt(segments.Count - 1);
                    continue;
                }

                if (segment == ".." && path[0] is '/' or '\\')
                    continue;

                segments.Add(segment);
            }

            var result = string.Join(separator, segments);
            if (path.StartsWith(@"\\") && separator == '\\')
                return @"\\" + result;
            if (path[0] is '/' or '\\')
                return separator + result;
            if (segments.Count == 1 && result.Length == 2 && result[1] == ':')
                return result + separator;

            return result;
        }
    }
}
