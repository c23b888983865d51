/*
 * Parses semantic version text with an anchored regex and orders versions by major, minor and
 * patch, then by prerelease identifiers. Equality also needs the same build part, which ordering
 * ignores. UniversalPackageId holds a group and name, trimming slashes from the group, and
 * compares both parts ordinally without regard to case. The feed client uses these to match,
 * group, sort and name packages.
 */
using System;
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;

namespace Privobex.UPack
{
    /// <summary>
    /// A semantic version (major.minor.patch, then -prerelease and +build parts); versions order as semantic
    /// versioning says, build metadata aside.
    /// </summary>
    public sealed partial class UniversalPackageVersion : IComparable<UniversalPackageVersion>, IEquatable<UniversalPackageVersion>
    {
        public UniversalPackageVersion(BigInteger major, BigInteger minor, BigInteger patch, string prerelease = null, string build = null)
        {
            this.Major = major;
            this.Minor = minor;
            this.Patch = patch;
            // Absent parts become null, not empty. TryParse passes an empty group value when a
            // part is missing, and ToString then writes no "-" or "+".
            this.Prerelease = string.IsNullOrEmpty(prerelease) ? null : prerelease;
            this.Build = string.IsNullOrEmpty(build) ? null : build;
        }

        public BigInteger Major { get; }
        public BigInteger Minor { get; }
        public BigInteger Patch { get; }
        public string Prerelease { get; }
        public string Build { get; }

        /// <summary>
        /// The version written in the text; null when it is not a semantic version.
        /// </summary>
        public static UniversalPackageVersion TryParse(string s)
        {
            // The regex rejects leading zeros and missing parts: "01.2.3" and "1.2" give null.
            // "1.0.0-beta.2+sha.5" gives 1, 0, 0, "beta.2" and "sha.5".
            var match = s == null ? null : VersionRegex().Match(s);
            if (match == null || !match.Success)
                return null;

            // BigInteger lets numeric parts of any length parse without overflow.
            return new UniversalPackageVersion(
                BigInteger.Parse(match.Groups["major"].Value, CultureInfo.InvariantCulture),
                BigInteger.Parse(match.Groups["minor"].Value, CultureInfo.InvariantCulture),
                BigInteger.Parse(match.Groups["patch"].Value, CultureInfo.InvariantCulture),
                match.Groups["pre"].Value,
                match.Groups["build"].Value
            );
        }
        public static UniversalPackageVersion Parse(string s) => TryParse(s) ?? throw new FormatException($"\"{s}\" is not a semantic version.");

        public int CompareTo(UniversalPackageVersion other)
        {
            // A null version sorts before every version.
            if (other is null)
                return 1;

            int diff = this.Major.CompareTo(other.Major);
            if (diff == 0)
                diff = this.Minor.CompareTo(other.Minor);
            if (diff == 0)
                diff = this.Patch.CompareTo(other.Patch);
            if (diff != 0)
                return diff;

            // a version without a prerelease part comes after every prerelease of it
            if (this.Prerelease == null || other.Prerelease == null)
                return (this.Prerelease == null ? 1 : 0) - (other.Prerelease == null ? 1 : 0);

            var a = this.Prerelease.Split('.');
            var b = other.Prerelease.Split('.');
            // Identifiers are compared pairwise. Two numbers compare as numbers, so "beta.2" <
            // "beta.11", where ordinal text would put "11" first. A number sorts before text, and
            // two texts compare ordinally.
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
            {
                bool aNumeric = BigInteger.TryParse(a[i], NumberStyles.None, CultureInfo.InvariantCulture, out var aNumber);
                bool bNumeric = BigInteger.TryParse(b[i], NumberStyles.None, CultureInfo.InvariantCulture, out var bNumber);
                diff = aNumeric && bNumeric ? aNumber.CompareTo(bNumber)
                    : aNumeric ? -1
                    : bNumeric ? 1
                    : string.CompareOrdinal(a[i], b[i]);
                if (diff != 0)
                    return Math.Sign(diff);
            }

            // When every shared identifier is equal, fewer identifiers sort first: "alpha" <
            // "alpha.1".
            return a.Length.CompareTo(b.Length);
        }

        /// <summary>
        /// 1.0.0+a and 1.0.0+b compare as 0 but are not equal. GetHashCode includes Build to match
        /// this.
        /// </summary>
        public bool Equals(UniversalPackageVersion other) => other is not null && this.CompareTo(other) == 0 && this.Build == other.Build;
        public override bool Equals(object obj) => this.Equals(obj as UniversalPackageVersion);
        public override int GetHashCode() => HashCode.Combine(this.Major, this.Minor, this.Patch, this.Prerelease, this.Build);

        /// <summary>
        /// For a version from TryParse, this text parses back to the same version. The feed client
        /// uses it in download paths and local file names.
        /// </summary>
        public override string ToString() => $"{this.Major}.{this.Minor}.{this.Patch}" + (this.Prerelease != null ? "-" + this.Prerelease : "") + (this.Build != null ? "+" + this.Build : "");

        /// <summary>
        /// ExplicitCapture makes only the named groups capture.
        /// </summary>
        [GeneratedRegex(@"^(?<major>0|[1-9][0-9]*)\.(?<minor>0|[1-9][0-9]*)\.(?<patch>0|[1-9][0-9]*)(-(?<pre>[0-9A-Za-z-]+(\.[0-9A-Za-z-]+)*))?(\+(?<build>[0-9A-Za-z-]+(\.[0-9A-Za-z-]+)*))?$", RegexOptions.ExplicitCapture)]
        private static partial Regex VersionRegex();
    }

    /// <summary>
    /// A package's group (which may hold slashes, or be empty) and name.
    /// </summary>
    public sealed class UniversalPackageId : IEquatable<UniversalPackageId>, IComparable<UniversalPackageId>
    {
        public UniversalPackageId(string group, string name)
        {
            // "/a/b/" becomes "a/b", and a null group becomes empty.
            this.Group = group?.Trim('/') ?? string.Empty;
            this.Name = name ?? string.Empty;
        }

        public string Group { get; }
        public string Name { get; }

        /// <summary>
        /// "group/name" or "name"; the group is everything before the last slash.
        /// </summary>
        public static UniversalPackageId Parse(string s)
        {
            ArgumentException.ThrowIfNullOrEmpty(s);
            // "a/b/c" gives group "a/b" and name "c". "c" gives an empty group, and "a/" gives an
            // empty name.
            int slash = s.LastIndexOf('/');
            return slash < 0 ? new UniversalPackageId(null, s) : new UniversalPackageId(s[..slash], s[(slash + 1)..]);
        }

        public bool Equals(UniversalPackageId other) => other is not null && string.Equals(this.Group, other.Group, StringComparison.OrdinalIgnoreCase) && string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => this.Equals(obj as UniversalPackageId);
        /// <summary>
        /// Both parts are uppercased, so ids that are equal without regard to case hash alike,
        /// which GroupBy in SearchPackagesAsync needs.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(this.Group.ToUpperInvariant(), this.Name.ToUpperInvariant());

        /// <summary>
        /// Orders by group, then name, ignoring case (as feeds list packages).
        /// </summary>
        public int CompareTo(UniversalPackageId other)
        {
            if (other is null)
                return 1;
            // An empty group sorts before any other group.
            int diff = StringComparer.OrdinalIgnoreCase.Compare(this.Group, other.Group);
            return diff != 0 ? diff : StringComparer.OrdinalIgnoreCase.Compare(this.Name, other.Name);
        }

        /// <summary>
        /// This is the form that Parse reads, and what GetPackageStreamAsync splits on "/" to build
        /// download paths.
        /// </summary>
        public override string ToString() => this.Group.Length == 0 ? this.Name : this.Group + "/" + this.Name;
    }
}
