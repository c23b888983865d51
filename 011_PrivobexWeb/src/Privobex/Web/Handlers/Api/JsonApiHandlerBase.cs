using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Privobex.Web.HttpArgs;

namespace Privobex.Web.Handlers.Api
{
    /// <summary>A stored procedure as the database describes it (a row of its procedure catalogue).</summary>
    public sealed class StoredProcInfo
    {
        public string StoredProc_Name { get; set; }
        public bool Internal_Indicator { get; set; }
        public string Description_Text { get; set; }
        public string ReturnType_Name { get; set; }
        public string OutputPropertyNames_Csv { get; set; }
        public string DataTableNames_Csv { get; set; }
    }

    /// <summary>
    /// What the native API serves: the procedures (those not internal) and the types of the data layer, whose
    /// static methods of the same names, or of those names with Async (on the class that declares <see cref="OutputsType"/>), call them.
    /// </summary>
    public sealed class NativeApiData
    {
        public NativeApiData(Type outputsType, Type tablesType, IEnumerable<StoredProcInfo> storedProcs)
        {
            this.OutputsType = outputsType ?? throw new ArgumentNullException(nameof(outputsType));
            this.TablesType = tablesType;
            this.StoredProcs = (storedProcs ?? []).ToList();
        }

        public Type OutputsType { get; }
        /// <summary>A row class of the data layer; the row classes share its namespace.</summary>
        public Type TablesType { get; }
        public IReadOnlyList<StoredProcInfo> StoredProcs { get; }
        internal Type DataType => this.OutputsType.DeclaringType ?? this.OutputsType;
    }

    /// <summary>
    /// The native JSON API: <c>/api/json/&lt;procedure&gt;</c> calls the procedure with the arguments of the query string,
    /// the form or a JSON object body, and answers its result as JSON. It needs a key that allows the native API.
    /// </summary>
    public abstract class JsonApiHandlerBase : ApiKeySecuredHandler
    {
        protected abstract NativeApiData GetNativeApiData();

        protected sealed override async Task ProcessRequestInternalAsync(AhHttpContext context, LoggedResponseStream output, WrappedApiKey apiKey)
        {
            EnsureMethod(context, "GET", "POST");
            if (string.IsNullOrEmpty(apiKey.KeyText))
                throw new HttpException(403, "An API key is required.");
            if (apiKey.Key == null || !apiKey.Key.AllowNativeApi)
                throw new HttpException(403, "The API key does not allow the native API.");

            var name = context.Request.Path.TrimEnd('/').Split('/').Last();
            var data = this.GetNativeApiData();
            var proc = data.StoredProcs.FirstOrDefault(p => !p.Internal_Indicator && string.Equals(p.StoredProc_Name, name, StringComparison.OrdinalIgnoreCase));
            // a routine that the data layer offers only as ...Async is called through that method
            var method = proc == null ? null : data.DataType.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Where(m => m.Name == proc.StoredProc_Name || m.Name == proc.StoredProc_Name + "Async").OrderBy(m => m.Name.Length).FirstOrDefault();
            if (method == null)
                throw new HttpException(404, $"There is no API method {name}.");

            JObject body = null;
            if (context.Request.ContentType?.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) == true)
            {
                using var reader = new StreamReader(context.Request.InputStream, leaveOpen: true);
                var text = await reader.ReadToEndAsync().ConfigureAwait(false);
                body = string.IsNullOrWhiteSpace(text) ? null : JObject.Parse(text);
            }

            var args = method.GetParameters().Select(p => Bind(p, context, body)).ToArray();
            object result;
            try
            {
                result = method.Invoke(null, args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                throw new HttpException(500, ex.InnerException.Message, ex.InnerException);
            }
            if (result is Task task)
            {
                await task.ConfigureAwait(false);
                result = task.GetType().IsGenericType ? task.GetType().GetProperty("Result").GetValue(task) : null;
            }

            context.Response.ContentType = "application/json";
            await output.WriteAsync(JsonConvert.SerializeObject(result)).ConfigureAwait(false);
        }

        private static object Bind(ParameterInfo p, AhHttpContext context, JObject body)
        {
            var type = p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType;
            try
            {
                if (body != null && body.TryGetValue(p.Name, StringComparison.OrdinalIgnoreCase, out var token))
                    return token.ToObject(type);
                var raw = context.Request.QueryString[p.Name] ?? (context.NativeContext.Request.HasFormContentType ? context.Request.Form[p.Name] : null);
                if (raw != null && !p.IsOut)
                    return HttpArgumentProvider.ConvertFromString(raw, type);
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or JsonException or OverflowException or ArgumentException)
            {
                throw new HttpException(400, $"Invalid value for {p.Name}.", ex);
            }
            if (p.HasDefaultValue)
                return p.DefaultValue;
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
    }
}
