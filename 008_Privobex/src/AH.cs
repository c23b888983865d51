/*
 * Static helpers for byte arrays, strings, parsing, formatting, sorted collections and
 * SecureString, plus a fluent switch. A switch starts with Switch, which wraps the value in a
 * Switcher. Each Case keeps the result of the first case that matches, and Default fills in a
 * result only when none has matched yet. End then evaluates the kept result, or throws when there
 * is none. The switch's state lives in one Switcher object that each call returns, so the calls
 * must be chained on that object and Default must come last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security;

namespace Privobex
{
    public static class AH
    {
        public static int GetHashCode(byte[] data)
        {
            // A null array hashes to 0. Other arrays go through System.HashCode, which is seeded
            // per process, so these hashes must not be stored or compared across runs.
            if (data == null)
                return 0;

            var hash = new HashCode();
            hash.AddBytes(data);
            return hash.ToHashCode();
        }
        public static bool Equals(byte[] a, byte[] b)
        {
            // Two nulls are equal, while null and any array are not equal. Otherwise SequenceEqual
            // compares the lengths and then every byte.
            if (a == null || b == null)
                return a == b;

            return a.AsSpan().SequenceEqual(b);
        }

        /// <summary>
        /// Returns the first value that is neither null nor empty, or null when there is none.
        /// </summary>
        public static string CoalesceString(this string value, params string[] others)
        {
            if (!string.IsNullOrEmpty(value))
                return value;

            // A null others array is treated as empty.
            foreach (var other in others ?? [])
            {
                if (!string.IsNullOrEmpty(other))
                    return other;
            }

            return null;
        }
        /// <summary>
        /// Returns null when the value equals <paramref name="nullValue"/> (ordinal), otherwise the value.
        /// </summary>
        public static string NullIf(this string value, string nullValue) => string.Equals(value, nullValue, StringComparison.Ordinal) ? null : value;
        /// <summary>
        /// The value is compared with its type's default equality comparer, so a match gives a null
        /// Nullable&lt;T&gt;.
        /// </summary>
        public static T? NullIf<T>(this T value, T nullValue) where T : struct => EqualityComparer<T>.Default.Equals(value, nullValue) ? null : value;

        /// <summary>
        /// Parsing uses the invariant culture, which allows only a sign and surrounding whitespace;
        /// for example "1,000" gives null, not 1000.
        /// </summary>
        public static int? ParseInt(this string value) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : null;
        public static DateTime SetKind(this DateTime value, DateTimeKind kind) => DateTime.SpecifyKind(value, kind);
        /// <summary>
        /// Unlike ParseInt, this parses with the current culture's date formats.
        /// </summary>
        public static DateTime? ParseDate(string value) => DateTime.TryParse(value, out var result) ? result : null;

        /// <summary>
        /// Starts a switch on <paramref name="value"/>; finish it with <see cref="Switcher{TIn, TOut}.End"/>.
        /// </summary>
        public static Switcher<TIn, TOut> Switch<TIn, TOut>(TIn value, IEqualityComparer<TIn> comparer = null) => new(value, comparer ?? EqualityComparer<TIn>.Default);
        /// <summary>
        /// Starts a switch on the value whose result type its first case gives: <c>value.Switch().Case(match, result)…End()</c>.
        /// </summary>
        public static Switcher<TIn> Switch<TIn>(this TIn value, IEqualityComparer<TIn> comparer = null) => new(value, comparer ?? EqualityComparer<TIn>.Default);

        /// <summary>
        /// Formats a byte count with the largest unit that keeps the number at least 1, e.g. "1.5 MB".
        /// </summary>
        public static string FormatSize(this long bytes)
        {
            string[] units = ["bytes", "KB", "MB", "GB", "TB", "PB"];
            double size = bytes;
            int unit = 0;
            // Math.Abs lets negative counts scale too, and the loop stops at PB however large the
            // count is.
            while (Math.Abs(size) >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }

            // The count is rounded to one optional decimal. For example, 1100 bytes divides once
            // to 1.074, which prints as "1.1 KB", and 1536 prints as "1.5 KB". Counts below 1024
            // keep the exact integer.
            return unit == 0 ? $"{bytes} bytes" : size.ToString("0.#", CultureInfo.InvariantCulture) + " " + units[unit];
        }

        /// <summary>
        /// Describes <paramref name="date"/> relative to <paramref name="now"/>, e.g. "5 minutes ago" or "in 2 hours".
        /// </summary>
        public static string RelativeDate(DateTime date, DateTime now)
        {
            var diff = now - date;
            // A negative difference means the date lies after now. Duration then makes the
            // difference positive, so a single scale serves both directions.
            bool future = diff < TimeSpan.Zero;
            diff = diff.Duration();

            string text;
            // Under a minute returns at once, with no unit.
            if (diff.TotalSeconds < 60)
                return future ? "in a moment" : "just now";
            else if (diff.TotalMinutes < 60)
                text = Plural((int)diff.TotalMinutes, "minute");
            else if (diff.TotalHours < 24)
                text = Plural((int)diff.TotalHours, "hour");
            else if (diff.TotalDays < 30)
                text = Plural((int)diff.TotalDays, "day");
            else if (diff.TotalDays < 365)
                text = Plural((int)(diff.TotalDays / 30), "month");
            else
                text = Plural((int)(diff.TotalDays / 365), "year");

            return future ? "in " + text : text + " ago";

            // Counts are truncated before they get here, so 119 minutes gives "1 hour". A month is
            // taken as 30 days and a year as 365, so 45 days reads "1 month" and 400 days "1
            // year".
            static string Plural(int n, string unit) => n == 1 ? $"1 {unit}" : $"{n} {unit}s";
        }

        public static SortedSet<T> ToSortedSet<T>(this IEnumerable<T> source) => new(source);
        public static SortedSet<T> ToSortedSet<T>(this IEnumerable<T> source, IComparer<T> comparer) => new(source, comparer);
        /// <summary>The items keyed (and ordered) by the key; a key given twice throws.</summary>
        public static SortedList<TKey, T> ToSortedList<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector) => source.ToSortedList(keySelector, v => v);
        /// <summary>
        /// SortedList.Add throws on a key that appears twice, and a list partly filled before that
        /// key is discarded with the exception.
        /// </summary>
        public static SortedList<TKey, TValue> ToSortedList<T, TKey, TValue>(this IEnumerable<T> source, Func<T, TKey> keySelector, Func<T, TValue> valueSelector)
        {
            var list = new SortedList<TKey, TValue>();
            foreach (var item in source)
                list.Add(keySelector(item), valueSelector(item));
            return list;
        }

        public static SecureString CreateSecureString(this string value)
        {
            var secure = new SecureString();
            // A null value gives an empty SecureString, which is then made read-only and can no
            // longer be changed.
            foreach (char c in value ?? string.Empty)
                secure.AppendChar(c);

            secure.MakeReadOnly();
            return secure;
        }
        /// <summary>
        /// Returns the plain text of a <see cref="SecureString"/>, or null for null.
        /// </summary>
        public static string Unprotect(SecureString value)
        {
            if (value == null)
                return null;

            // The text is copied into unmanaged memory. The finally block zeroes and frees that
            // copy even when reading it throws.
            var ptr = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                // Exactly value.Length characters are read from the buffer.
                return Marshal.PtrToStringUni(ptr, value.Length);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }

        /// <summary>
        /// This untyped first step lets the first Case infer TOut from its result argument.
        /// </summary>
        public sealed class Switcher<TIn>
        {
            private readonly TIn value;
            private readonly IEqualityComparer<TIn> comparer;

            internal Switcher(TIn value, IEqualityComparer<TIn> comparer)
            {
                this.value = value;
                this.comparer = comparer;
            }

            public Switcher<TIn, TOut> Case<TOut>(TIn match, TOut result) => new Switcher<TIn, TOut>(this.value, this.comparer).Case(match, result);
        }

        public sealed class Switcher<TIn, TOut>
        {
            private readonly TIn value;
            private readonly IEqualityComparer<TIn> comparer;
            /// <summary>
            /// This field stays null until a case matches. Keeping a delegate means a Func result
            /// runs only in End, and only for the matching case.
            /// </summary>
            private Func<TOut> result;

            internal Switcher(TIn value, IEqualityComparer<TIn> comparer)
            {
                this.value = value;
                this.comparer = comparer;
            }

            public Switcher<TIn, TOut> Case(TIn match, TOut result) => this.Case(match, () => result);
            public Switcher<TIn, TOut> Case(TIn match, Func<TOut> result)
            {
                // Only the first matching case is kept, so any later match is ignored.
                if (this.result == null && this.comparer.Equals(this.value, match))
                    this.result = result;

                return this;
            }
            public Switcher<TIn, TOut> Default(TOut result)
            {
                // This applies only when no case has matched so far. A Case chained after Default
                // can then never win.
                this.result ??= () => result;
                return this;
            }
            /// <summary>
            /// Returns the result of the first matching case, else the default; throws when neither is given.
            /// </summary>
            public TOut End()
            {
                // This is reached when nothing matched and no Default was given.
                if (this.result == null)
                    throw new InvalidOperationException($"No case matches the value \"{this.value}\".");

                return this.result();
            }
        }
    }
}
