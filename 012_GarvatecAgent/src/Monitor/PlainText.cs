using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace Garvatec.Monitor
{
    /// <summary>
    /// The plain format of session files and header blobs: one record per line, fields split by tabs,
    /// with backslash escapes for tab, line breaks and backslash.
    /// </summary>
    internal static class PlainText
    {
        public static string Escape(string value)
        {
            if (value == null)
                return "\\0";

            StringBuilder sb = new StringBuilder(value.Length + 8);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\n': sb.Append("\\n"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        public static string Unescape(string value)
        {
            if (value == "\\0")
                return null;

            StringBuilder sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '\\' && i + 1 < value.Length)
                {
                    char n = value[++i];
                    sb.Append(n == 't' ? '\t' : n == 'r' ? '\r' : n == 'n' ? '\n' : n);
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        public static string Line(params object[] fields)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < fields.Length; i++)
            {
                if (i > 0)
                    sb.Append('\t');
                sb.Append(Escape(ToText(fields[i])));
            }
            return sb.ToString();
        }

        public static string[] Split(string line)
        {
            string[] fields = line.Split('\t');
            for (int i = 0; i < fields.Length; i++)
                fields[i] = Unescape(fields[i]);
            return fields;
        }

        public static string ToText(object value)
        {
            if (value == null)
                return null;
            if (value is string s)
                return s;
            if (value is DateTimeOffset dto)
                return dto.ToString("o", CultureInfo.InvariantCulture);
            if (value is DateTime dt)
                return dt.ToString("o", CultureInfo.InvariantCulture);
            if (value is TimeSpan ts)
                return ts.TotalMilliseconds.ToString("R", CultureInfo.InvariantCulture);
            if (value is Enum)
                return value.ToString();
            if (value is Exception ex)
                return ex.GetType().FullName + ": " + ex.Message;
            if (value is IFormattable f)
                return f.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        public static object FromText(Type type, string text)
        {
            if (text == null)
                return null;
            if (type == typeof(string))
                return text;
            if (type == typeof(DateTimeOffset))
                return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (type == typeof(DateTime))
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (type == typeof(TimeSpan))
                return TimeSpan.FromMilliseconds(double.Parse(text, CultureInfo.InvariantCulture));
            if (type == typeof(Guid))
                return new Guid(text);
            if (type == typeof(Version))
                return new Version(text);
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes each readable and writable public property as a "prefix name value" line.
        /// </summary>
        public static void WriteProperties(TextWriter writer, string prefix, object source)
        {
            foreach (PropertyInfo property in source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!property.CanRead || !property.CanWrite || property.GetIndexParameters().Length > 0)
                    continue;

                object value = property.GetValue(source, null);
                if (value is IDictionary<string, string> dictionary)
                {
                    foreach (KeyValuePair<string, string> pair in dictionary)
                        writer.WriteLine(Line(prefix, property.Name + "." + pair.Key, pair.Value));
                }
                else if (value != null)
                {
                    writer.WriteLine(Line(prefix, property.Name, value));
                }
            }
        }

        /// <summary>
        /// Sets one property written by WriteProperties; unknown names are skipped.
        /// </summary>
        public static void ReadProperty(object target, string name, string text)
        {
            int dot = name.IndexOf('.');
            PropertyInfo property = target.GetType().GetProperty(dot < 0 ? name : name.Substring(0, dot), BindingFlags.Public | BindingFlags.Instance);
            if (property == null || !property.CanWrite)
                return;

            if (dot >= 0)
            {
                IDictionary<string, string> dictionary = property.GetValue(target, null) as IDictionary<string, string>;
                if (dictionary != null)
                    dictionary[name.Substring(dot + 1)] = text;
                return;
            }

            property.SetValue(target, FromText(property.PropertyType, text), null);
        }
    }
}
