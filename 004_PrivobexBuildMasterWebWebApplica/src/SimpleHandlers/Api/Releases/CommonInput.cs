/*
 * Shared request binding for release API inputs. Fields whose names start with $, @ or % go into
 * the case-insensitive Variables map with the prefix removed, and other fields fill the derived
 * type's properties. A JSON body is deserialized by Json.NET, which puts unknown properties into
 * ExtendedProperties; only after that are their prefixed string values copied into Variables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Releases
{
    internal abstract class CommonInput
    {
        public CommonInput() => this.Variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Variables to assign to the deployment.
        /// </summary>
        [JsonIgnore]
        public IDictionary<string, string> Variables { get; protected set; }
        /// <summary>
        /// Receives every body property that has no matching member. WriteData = false keeps these
        /// properties out of serialized output.
        /// </summary>
        [JsonExtensionData(ReadData = true, WriteData = false)]
        protected Dictionary<string, JToken> ExtendedProperties { get; set; }

        /// <summary>
        /// Walks the JSON as a flat token stream and takes the value after each property name as a
        /// string. Names are matched against the C# property names of the runtime type, ignoring
        /// case, not against JsonProperty names, so aliases such as PackageId can be set. Names
        /// that match neither a prefix nor a property are dropped.
        /// </summary>
        public void ParseAndAssignProperties(JsonTextReader json)
        {
            var typeInfo = this.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                .ToDictionary(p => p.Name, p => p, StringComparer.OrdinalIgnoreCase);

            while (json.Read())
            {
                if (json.TokenType == JsonToken.PropertyName)
                {
                    var name = json.Value.ToString();
                    var stringValue = json.ReadAsString();

                    if (string.IsNullOrEmpty(name))
                        continue;

                    if (name[0] == '$' || name[0] == '@' || name[0] == '%')
                    {
                        // normalize variable to unprefixed; should be a string already
                        Variables[name.Substring(1)] = stringValue;
                        continue;
                    }

                    if (typeInfo.GetValueOrDefault(name) is System.Reflection.PropertyInfo pInfo)
                    {
                        pInfo.SetValue(this, ChangeType(stringValue, pInfo.PropertyType));
                        continue;
                    }
                }
            }
        }

        public static IDictionary<string, string> ParseVariablesFromRequest(AhHttpRequest request)
        {
            return (from k in request.QueryString.AllKeys.Concat(request.Form.AllKeys)
                    where k != null && k.IndexOfAny(new[] { '$', '@', '%' }) == 0
                    select new { Name = k.Substring(1), Value = request[k] }
                ).ToDictionary(v => v.Name, v => v.Value, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the media type is "application/json", ignoring case and any parameters such
        /// as a charset.
        /// </summary>
        internal static bool IsJsonRequest(AhHttpRequest request) => string.Equals(request.ContentType.Split(';')[0].Trim(), "application/json", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// ApplyExtendedPropertiesToVariables must run after Deserialize, because
        /// ExtendedProperties is only filled at that point.
        /// </summary>
        protected static T ReadJsonFromRequestContent<T>(AhHttpRequest request) where T : CommonInput
        {
            using var tr = new System.IO.StreamReader(request.InputStream, PrivobexLib.UTF8Encoding);
            using var reader = new JsonTextReader(tr);
            var result = JsonSerializer.CreateDefault().Deserialize<T>(reader);
            result.ApplyExtendedPropertiesToVariables();
            return result;
        }
        protected void ApplyExtendedPropertiesToVariables()
        {
            if (ExtendedProperties == null)
                return;

            // assign variables from dynamic props
            foreach (var ndprop in ExtendedProperties)
            {
                // For example, "$env": "prod" sets Variables["env"] = "prod", while "$count": 5 is
                // skipped because it is not a string token.
                if (ndprop.Value.Type == JTokenType.String && (ndprop.Key[0] == '$' || ndprop.Key[0] == '@' || ndprop.Key[0] == '%'))
                {
                    this.Variables[ndprop.Key.Substring(1)] = ndprop.Value.ToString();
                }
            }
        }
        /// <summary>
        /// For int, a value that cannot be parsed becomes 0; for int? it becomes null. A bool is
        /// true only for "true" in any case, so "yes" gives false. A DateTime? is parsed with its
        /// offset and stored as UTC, and an empty value gives null. long.Parse throws on null or
        /// non-numeric text. Any other type gets the string unchanged.
        /// </summary>
        private static object ChangeType(string value, Type propertyType)
        {
            if (propertyType == typeof(int))
            {
                return AH.ParseInt(value) ?? 0;
            }
            else if (propertyType == typeof(long))
            {
                return long.Parse(value);
            }

            if (propertyType == typeof(int?))
            {
                return AH.ParseInt(value);
            }

            if (propertyType == typeof(bool))
            {
                return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
            }

            if (propertyType == typeof(DateTime?))
            {
                return !string.IsNullOrEmpty(value) ? DateTimeOffset.Parse(value).UtcDateTime : null;
            }

            return value;
        }
    }
}
