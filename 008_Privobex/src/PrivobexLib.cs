using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;

namespace Privobex
{
    public static class PrivobexLib
    {
        public static UTF8Encoding UTF8Encoding { get; } = new UTF8Encoding(false);
        public static Task CompletedTask => Task.CompletedTask;
        public static string ApplicationName { get; set; } = (Assembly.GetEntryAssembly() ?? typeof(PrivobexLib).Assembly).GetName().Name;
        public static Version ApplicationVersion { get; set; } = (Assembly.GetEntryAssembly() ?? typeof(PrivobexLib).Assembly).GetName().Version;

        public static class Util
        {
            /// <summary>The values joined, when none of them is null or empty; otherwise an empty string (e.g. <c>ConcatNE(" (", env, ")")</c>).</summary>
            public static string ConcatNE(params string[] values) => Array.Exists(values, string.IsNullOrEmpty) ? string.Empty : string.Concat(values);

            /// <summary>
            /// JSON for script blocks and AJAX responses; &lt;, &gt;, &amp; and quotes come out escaped, so the
            /// text is safe inside a &lt;script&gt; element.
            /// </summary>
            public static class JavaScript
            {
                public static string ToJson(object value) => JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object));
                public static void WriteJson(TextWriter writer, object value) => writer.Write(ToJson(value));
                /// <summary>
                /// Escapes text for use inside a quoted JavaScript string (quotes not included).
                /// </summary>
                public static string JsonEncode(string value) => HttpUtility.JavaScriptStringEncode(value);
            }
        }
    }
}
