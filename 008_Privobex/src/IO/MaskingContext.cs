using System;
using System.Linq;

namespace Privobex.IO
{
    /// <summary>
    /// Which entries under a directory a file listing takes: names matched against masks, where * stands
    /// for any run of characters; the default takes every entry directly in the directory.
    /// </summary>
    public sealed class MaskingContext
    {
        private readonly string[] includes;

        private MaskingContext(params string[] includes) => this.includes = includes;

        public static MaskingContext Default { get; } = new("*");

        /// <summary>True when the entry with this name (relative to the listed directory) is taken.</summary>
        public bool IsMatch(string name) => this.includes.Any(m => IsMatch(m.AsSpan(), name.AsSpan()));

        private static bool IsMatch(ReadOnlySpan<char> mask, ReadOnlySpan<char> name)
        {
            if (mask.IsEmpty)
                return name.IsEmpty;
            if (mask[0] == '*')
            {
                for (int i = 0; i <= name.Length; i++)
                {
                    if (IsMatch(mask[1..], name[i..]))
                        return true;
                }
                return false;
            }

            return !name.IsEmpty && char.ToUpperInvariant(mask[0]) == char.ToUpperInvariant(name[0]) && IsMatch(mask[1..], name[1..]);
        }
    }
}
