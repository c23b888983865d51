using System;

namespace Privobex.Data
{
    /// <summary>
    /// The value of a Y/N indicator column ("Y" or "N"), used wherever a bool is.
    /// </summary>
    public readonly struct YNIndicator : IEquatable<YNIndicator>, IComparable<YNIndicator>, IComparable
    {
        public static readonly YNIndicator Yes = new(true);
        public static readonly YNIndicator No = new(false);

        private readonly bool value;

        public YNIndicator(bool value) => this.value = value;

        public bool Value => this.value;

        public static implicit operator bool(YNIndicator indicator) => indicator.value;
        public static implicit operator YNIndicator(bool value) => value ? Yes : No;
        /// <summary>
        /// Reads the column's letter; anything other than Y or N throws <see cref="FormatException"/>.
        /// </summary>
        public static implicit operator YNIndicator(string value) => value?.Trim().ToUpperInvariant() switch
        {
            "Y" => Yes,
            "N" => No,
            _ => throw new FormatException($"\"{value}\" is not a Y/N indicator.")
        };

        /// <summary>
        /// The indicator of a Y or N letter; null for anything else.
        /// </summary>
        public static YNIndicator? Parse(string value) => value?.Trim().ToUpperInvariant() switch
        {
            "Y" => Yes,
            "N" => No,
            _ => null
        };

        public static bool operator ==(YNIndicator a, YNIndicator b) => a.value == b.value;
        public static bool operator !=(YNIndicator a, YNIndicator b) => a.value != b.value;

        public bool Equals(YNIndicator other) => this.value == other.value;
        public override bool Equals(object obj) => obj is YNIndicator other && this.Equals(other);
        public override int GetHashCode() => this.value.GetHashCode();
        public int CompareTo(YNIndicator other) => this.value.CompareTo(other.value);
        public int CompareTo(object obj) => obj is YNIndicator other ? this.CompareTo(other) : 1;
        public override string ToString() => this.value ? "Y" : "N";
    }
}
