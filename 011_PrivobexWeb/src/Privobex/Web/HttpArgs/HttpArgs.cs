/*
 * Moves values between a handler's properties and its URL query string, in both directions.
 * InitializeArguments fills each writable property marked with QueryStringArgumentAttribute from
 * the request's query value of the same name. BuildUrl does the reverse: it starts from the
 * handler type's canonical URL and appends each non-null argument. Each direction uses the
 * property's attribute to convert text when the property is found, and the provider's general
 * ConvertToString and ConvertFromString otherwise. Parsing and missing-value failures surface as
 * HttpArgumentException with status 400.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using Privobex.Web.PageFree;

namespace Privobex.Web.HttpArgs
{
    /// <summary>
    /// The property is bound from the query-string argument of the same name before the page runs.
    /// Without <see cref="IsOptional"/>, a request that lacks it is refused.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public class QueryStringArgumentAttribute : Attribute
    {
        /// <summary>
        /// When true, a missing or empty query value leaves the property at whatever value it
        /// already holds instead of failing the request.
        /// </summary>
        public bool IsOptional { get; set; }

        /// <summary>
        /// Both defaults delegate to the provider's general conversion, so a subclass overrides
        /// these two to give an argument its own text form in both directions.
        /// </summary>
        protected virtual object ConvertFromString(Type targetType, string value) => HttpArgumentProvider.ConvertFromString(value, targetType);
        protected virtual string ConvertToString(object value) => HttpArgumentProvider.ConvertToString(value);

        /// <summary>An argument of a nullable type is read as its underlying type.</summary>
        internal object FromString(Type targetType, string value) => this.ConvertFromString(Nullable.GetUnderlyingType(targetType) ?? targetType, value);
        /// <summary>
        /// A null result makes BuildUrl leave the argument out of the URL entirely.
        /// </summary>
        internal string ToQueryString(object value) => this.ConvertToString(value);
    }

    /// <summary>A boolean argument written as Y or N.</summary>
    public sealed class YNQueryStringArgumentAttribute : QueryStringArgumentAttribute
    {
        /// <summary>
        /// The target type is ignored, and any text other than Y or true (case ignored) reads as
        /// false, so parsing never throws; for example "yes" gives false.
        /// </summary>
        protected override object ConvertFromString(Type targetType, string value) => string.Equals(value, "Y", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Any value that is not a bool gives null, which BuildUrl skips.
        /// </summary>
        protected override string ConvertToString(object value) => value is bool b ? (b ? "Y" : "N") : null;
    }

    /// <summary>A <see cref="Type"/> argument written as its assembly-qualified name.</summary>
    public sealed class QualifiedTypeQueryStringArgumentAttribute : QueryStringArgumentAttribute
    {
        /// <summary>Finds a type by name where the program loaded it (its extensions too), or null; set by the program at start.</summary>
        public static Func<string, Type> FindLoadedType { get; set; }

        /// <summary>
        /// The program's finder is tried first; if it is unset or returns null, Type.GetType with
        /// throwOnError true throws for an unknown name, and InitializeArguments turns that into a
        /// 400.
        /// </summary>
        protected override object ConvertFromString(Type targetType, string value) => FindLoadedType?.Invoke(value) ?? Type.GetType(value, true);
        protected override string ConvertToString(object value) => (value as Type)?.AssemblyQualifiedName;
    }

    /// <summary>A query-string argument that is missing or can't be read.</summary>
    public class HttpArgumentException : HttpException
    {
        /// <summary>
        /// For example, a missing Id yields status 400 with "Invalid argument Id: the argument is
        /// required.".
        /// </summary>
        public HttpArgumentException(string argumentName, string message)
            : base(400, $"Invalid argument {argumentName}: {message}") => this.ArgumentName = argumentName;
        public HttpArgumentException(string argumentName, string message, Exception innerException)
            : base(400, $"Invalid argument {argumentName}: {message}", innerException) => this.ArgumentName = argumentName;
        public string ArgumentName { get; }
    }

    public static class HttpArgumentProvider
    {
        public static string BuildUrl<THandler>(params KeyValuePair<string, object>[] args) => BuildUrl(typeof(THandler), args);
        /// <summary>The URL of the handler with these arguments, written after them: <c>Arg("A", a).WithArg("B", b).BuildUrl&lt;T&gt;()</c>.</summary>
        public static string BuildUrl<THandler>(this IEnumerable<KeyValuePair<string, object>> args) => BuildUrl(typeof(THandler), args.ToArray());
        /// <summary>
        /// Each call builds a new array with the arguments in call order, which is the order they
        /// appear in the query string.
        /// </summary>
        public static KeyValuePair<string, object>[] WithArg(this KeyValuePair<string, object> arg, string name, object value) => [arg, new(name, value)];
        public static KeyValuePair<string, object>[] WithArg(this KeyValuePair<string, object>[] args, string name, object value) => [.. args, new(name, value)];

        /// <summary>The handler's canonical URL with the arguments in its query string; null values are left out.</summary>
        public static string BuildUrl(Type handlerType, params KeyValuePair<string, object>[] args)
        {
            // Throws for a type that has neither a CanonicalUrl nor a RegexUrl root.
            var url = PageFreeHandler2.GetCanonicalUrl(handlerType) ?? throw new ArgumentException(handlerType.FullName + " has no canonical URL.");
            var query = new StringBuilder();
            // A null array is treated as empty, giving the bare URL.
            foreach (var (name, value) in args ?? [])
            {
                // Names match properties case-insensitively; an argument with no matching property
                // is still written, using the general conversion.
                var attribute = FindArgument(handlerType, name)?.GetCustomAttribute<QueryStringArgumentAttribute>(true);
                var text = attribute != null ? attribute.ToQueryString(value) : ConvertToString(value);
                if (text == null)
                    continue;
                // '?' precedes the first pair and '&' each later one; for example Arg("Id",
                // 5).WithArg("Show", true) on a Y/N property gives url?Id=5&Show=Y.
                query.Append(query.Length == 0 ? '?' : '&').Append(HttpUtility.UrlEncode(name)).Append('=').Append(HttpUtility.UrlEncode(text));
            }
            return url + query;
        }

        /// <summary>Sets the handler's query-string argument properties from the request.</summary>
        public static void InitializeArguments(object handler, AhHttpContext context)
        {
            if (handler == null)
                return;
            var query = context.Request.QueryString;
            foreach (var property in ArgumentProperties(handler.GetType()))
            {
                var attribute = property.GetCustomAttribute<QueryStringArgumentAttribute>(true);
                // An empty value counts as missing, so "?Id=" behaves like no Id at all.
                var raw = query[property.Name];
                if (string.IsNullOrEmpty(raw))
                {
                    if (!attribute.IsOptional)
                        throw new HttpArgumentException(property.Name, "the argument is required.");
                    continue;
                }
                object value;
                try
                {
                    value = attribute.FromString(property.PropertyType, raw);
                }
                catch (Exception ex) when (ex is not HttpException)
                {
                    throw new HttpArgumentException(property.Name, ex.Message, ex);
                }
                // The property is set only after a successful conversion.
                property.SetValue(handler, value);
            }
        }

        public static string ConvertToString(object value)
        {
            // Case order matters: Enum and DateTime come before IFormattable so they keep the name
            // and the round-trip "o" forms. IFormattable values use the invariant culture, so 1.5m
            // is always written as "1.5". Arrays become JSON, which ConvertFromString reads back
            // through its final JSON fallback.
            return value switch
            {
                null => null,
                string s => s,
                bool b => b ? "true" : "false",
                Enum e => e.ToString(),
                DateTime d => d.ToString("o", CultureInfo.InvariantCulture),
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                Array a => Newtonsoft.Json.JsonConvert.SerializeObject(a),
                _ => value.ToString()
            };
        }

        public static object ConvertFromString(string value, Type type)
        {
            // For a nullable type, the underlying type is parsed.
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null)
                return null;
            if (target == typeof(string) || target == typeof(object))
                return value;
            // Empty text gives null only for a nullable target; for a non-nullable one it falls
            // through to a parser, which may throw.
            if (string.IsNullOrEmpty(value) && target != type)
                return null;
            if (target.IsEnum)
                return Enum.Parse(target, value, true);
            // Y, true and on (case ignored) and "1" are true; anything else is false without
            // throwing.
            if (target == typeof(bool))
                return value.Equals("Y", StringComparison.OrdinalIgnoreCase) || value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("on", StringComparison.OrdinalIgnoreCase) || value == "1";
            if (target == typeof(Guid))
                return Guid.Parse(value);
            // RoundtripKind keeps the DateTimeKind written by the "o" format in ConvertToString.
            if (target == typeof(DateTime))
                return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (target.IsPrimitive || target == typeof(decimal))
                return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
            // These are fallbacks in order: a type converter that accepts strings, then a public
            // static Parse(string), then JSON.
            var converter = TypeDescriptor.GetConverter(target);
            if (converter.CanConvertFrom(typeof(string)))
                return converter.ConvertFromInvariantString(value);
            var parse = target.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static, [typeof(string)]);
            if (parse != null)
                return parse.Invoke(null, [value]);
            return Newtonsoft.Json.JsonConvert.DeserializeObject(value, target);
        }

        private static PropertyInfo FindArgument(Type type, string name) => ArgumentProperties(type).FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Walks from the most derived type toward object, so a property redeclared with the same
        /// name is returned once, in its most derived form.
        /// </summary>
        private static IEnumerable<PropertyInfo> ArgumentProperties(Type type)
        {
            var seen = new HashSet<string>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    // Only writable properties carrying the attribute (found on inherited members
                    // as well) qualify.
                    if (p.CanWrite && p.IsDefined(typeof(QueryStringArgumentAttribute), true) && seen.Add(p.Name))
                        yield return p;
                }
            }
        }
    }
}
