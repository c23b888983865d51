/*
 * Holds one variable's value and two flags, read from variable rows or JSON, and writes them in
 * the shorter of two JSON forms. The nested converter writes a plain string when neither flag is
 * set and an object otherwise. It reads both forms, so a value that is written and then read back
 * compares equal. Equality and hashing cover the value and both flags.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Infrastructure
{
    /// <summary>
    /// A variable's value as JSON: a plain string, or <c>{"value": ..., "sensitive": true, "evaluateVariables": true}</c> for a
    /// sensitive one or one whose value is evaluated.
    /// </summary>
    [JsonConverter(typeof(Converter))]
    public readonly struct VariableValueJsonModel : IEquatable<VariableValueJsonModel>
    {
        public VariableValueJsonModel(string value, bool sensitive = false, bool evaluateVariables = false)
        {
            this.Value = value;
            this.Sensitive = sensitive;
            this.EvaluateVariables = evaluateVariables;
        }
        /// <summary>
        /// Row values are stored as bytes and decoded as UTF-8. Release and build rows carry no
        /// evaluate flag, so it stays false for them.
        /// </summary>
        public VariableValueJsonModel(Data.Tables.Variables row) : this(Decode(row.Variable_Value), row.Sensitive_Indicator, row.EvaluateVariables_Indicator) { }
        public VariableValueJsonModel(ReleaseVariables row) : this(Decode(row.Variable_Value), row.Sensitive_Indicator) { }
        public VariableValueJsonModel(BuildVariables row) : this(Decode(row.Variable_Value), row.Sensitive_Indicator) { }

        public string Value { get; }
        public bool Sensitive { get; }
        public bool EvaluateVariables { get; }
        /// <summary>The stored value type: V for a list "@(...)", M for a map "%(...)", else S.</summary>
        public string TypeCode => this.Value switch
        {
            ['@', '(', .., ')'] => "V",
            ['%', '(', .., ')'] => "M",
            _ => "S"
        };

        public bool Equals(VariableValueJsonModel other) => this.Value == other.Value && this.Sensitive == other.Sensitive && this.EvaluateVariables == other.EvaluateVariables;
        public override bool Equals(object obj) => obj is VariableValueJsonModel other && this.Equals(other);
        public override int GetHashCode() => HashCode.Combine(this.Value, this.Sensitive, this.EvaluateVariables);
        public override string ToString() => this.Value;

        /// <summary>
        /// A null byte array gives a null value rather than an empty string.
        /// </summary>
        private static string Decode(byte[] value) => value == null ? null : PrivobexLib.UTF8Encoding.GetString(value);

        private sealed class Converter : JsonConverter<VariableValueJsonModel>
        {
            public override void WriteJson(JsonWriter writer, VariableValueJsonModel value, JsonSerializer serializer)
            {
                // With neither flag set only the value is written, for example "abc", or JSON null
                // when the value is null.
                if (!value.Sensitive && !value.EvaluateVariables)
                {
                    writer.WriteValue(value.Value);
                    return;
                }
                writer.WriteStartObject();
                writer.WritePropertyName("value");
                writer.WriteValue(value.Value);
                // A flag is written only when it is true, which matches the reader, where a
                // missing flag counts as false.
                if (value.Sensitive)
                {
                    writer.WritePropertyName("sensitive");
                    writer.WriteValue(true);
                }
                if (value.EvaluateVariables)
                {
                    writer.WritePropertyName("evaluateVariables");
                    writer.WriteValue(true);
                }
                writer.WriteEndObject();
            }

            public override VariableValueJsonModel ReadJson(JsonReader reader, Type objectType, VariableValueJsonModel existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                // The whole token is loaded so that its shape can decide which form is being read.
                var token = JToken.Load(reader);
                switch (token.Type)
                {
                    case JTokenType.Null:
                        // JSON null reads as the default: a null value with both flags false.
                        return default;
                    case JTokenType.Object:
                        var obj = (JObject)token;
                        // Property names match ignoring case. A missing value reads as null and a
                        // non-string value as its JSON text. A flag counts only when it is the
                        // boolean true, so "sensitive": "true" gives false.
                        var value = obj.GetValue("value", StringComparison.OrdinalIgnoreCase);
                        var sensitive = obj.GetValue("sensitive", StringComparison.OrdinalIgnoreCase);
                        var evaluate = obj.GetValue("evaluateVariables", StringComparison.OrdinalIgnoreCase);
                        return new VariableValueJsonModel(value?.Type == JTokenType.Null ? null : value?.ToString(), sensitive?.Type == JTokenType.Boolean && (bool)sensitive, evaluate?.Type == JTokenType.Boolean && (bool)evaluate);
                    case JTokenType.Array:
                        throw new JsonSerializationException("A variable's value must be a string or an object with \"value\" and \"sensitive\".");
                    default:
                        // Any other token, such as a string or a number, becomes its text with
                        // both flags false, so 5 reads as "5".
                        return new VariableValueJsonModel(token.ToString());
                }
            }
        }
    }
}
