/*
 * Parses, compares and prints extension package versions. TryParse removes build metadata and the
 * prerelease label before splitting the numeric core, and the implicit conversion turns an
 * assembly Version into one of these. Ordering goes by Major, Minor and Patch, then by prerelease
 * label. Equality and every operator go through CompareTo, so two versions are equal exactly when
 * they compare as 0.
 */
using System;

namespace Privobex.BuildMaster.Den
{
    /// <summary>
    /// The version of an extension package: Major.Minor.Patch with an optional prerelease label.
    /// </summary>
    public sealed class ExtensionVersion : IComparable<ExtensionVersion>, IEquatable<ExtensionVersion>
    {
        public ExtensionVersion(int major, int minor, int patch, string prerelease = null)
        {
            this.Major = major;
            this.Minor = minor;
            this.Patch = patch;
            // Empty and null both mean a release without a label, so they compare and hash alike.
            this.Prerelease = string.IsNullOrEmpty(prerelease) ? null : prerelease;
        }

        public int Major { get; }
        public int Minor { get; }
        public int Patch { get; }
        public string Prerelease { get; }

        /// <summary>
        /// Parses "1.2.3", "1.2" or "1.2.3-rc.1" (build metadata after '+' is ignored); null when it isn't a version.
        /// </summary>
        public static ExtensionVersion TryParse(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return null;

            s = s.Trim();
            // The build metadata is cut first, so a '-' inside it isn't taken for a prerelease:
            // "1.2.3+b-7" becomes "1.2.3" with no label.
            var plus = s.IndexOf('+');
            if (plus >= 0)
                s = s[..plus];
            string prerelease = null;
            // The first '-' splits the string, so "1.2.3-rc-1" gets the label "rc-1".
            var dash = s.IndexOf('-');
            if (dash >= 0)
            {
                prerelease = s[(dash + 1)..];
                s = s[..dash];
                if (prerelease.Length == 0)
                    return null;
            }

            var parts = s.Split('.');
            if (parts.Length is < 2 or > 3)
                return null;
            var numbers = new int[3];
            for (int i = 0; i < parts.Length; i++)
            {
                // NumberStyles.None allows no sign, spaces or separators, so "1.-2" and "1. 2"
                // fail, as does a part too large for int.
                if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out numbers[i]))
                    return null;
            }

            return new ExtensionVersion(numbers[0], numbers[1], numbers[2], prerelease);
        }

        /// <summary>
        /// The version of a loaded extension assembly (its Build is the patch number).
        /// </summary>
        public static implicit operator ExtensionVersion(Version version) => version == null ? null : new ExtensionVersion(version.Major, version.Minor, Math.Max(version.Build, 0));

        public int CompareTo(ExtensionVersion other)
        {
            if (other is null)
                return 1;
            int c = this.Major.CompareTo(other.Major);
            if (c == 0)
                c = this.Minor.CompareTo(other.Minor);
            if (c == 0)
                c = this.Patch.CompareTo(other.Patch);
            // String != compares values, so equal labels fall through with c still 0.
            if (c == 0 && this.Prerelease != other.Prerelease)
            {
                // a release sorts after its prereleases
                if (this.Prerelease == null)
                    return 1;
                if (other.Prerelease == null)
                    return -1;
                // The comparison is ordinal, not numeric: "rc.10" sorts before "rc.2" because '1'
                // is less than '2'.
                c = string.CompareOrdinal(this.Prerelease, other.Prerelease);
            }
            return c;
        }

        public bool Equals(ExtensionVersion other) => other is not null && this.CompareTo(other) == 0;
        public override bool Equals(object obj) => this.Equals(obj as ExtensionVersion);
        public override int GetHashCode() => HashCode.Combine(this.Major, this.Minor, this.Patch, this.Prerelease);
        public override string ToString() => $"{this.Major}.{this.Minor}.{this.Patch}" + (this.Prerelease != null ? "-" + this.Prerelease : "");

        public static bool operator ==(ExtensionVersion a, ExtensionVersion b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ExtensionVersion a, ExtensionVersion b) => !(a == b);
        /// <summary>
        /// A null left side is never greater; a non-null one is greater than null, since CompareTo
        /// returns 1 for null.
        /// </summary>
        public static bool operator >(ExtensionVersion a, ExtensionVersion b) => a is not null && a.CompareTo(b) > 0;
        /// <summary>
        /// Swapping the sides makes null less than any version, and null not less than null.
        /// </summary>
        public static bool operator <(ExtensionVersion a, ExtensionVersion b) => b > a;
    }
}
