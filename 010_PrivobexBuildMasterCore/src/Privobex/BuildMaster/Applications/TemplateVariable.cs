/*
 * Describes one variable that a template prompts for or sets, and how it round-trips through
 * Newtonsoft JSON. The nested converter reads and writes the Type property. A basic type is
 * written as a bare string. Any other type is written as an object whose first property, "$type",
 * holds the CLR full name, so reading can find the class again in the loaded assemblies.
 * FromScriptParameterInfos turns script parameters into plain text prompts used as execution
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Extensibility.VariableTemplates;

namespace Privobex.BuildMaster.Applications
{
    /// <summary>A variable that a pipeline or release template prompts for (or sets) at release, build or deployment.</summary>
    public sealed class TemplateVariable
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Required { get; set; }
        /// <summary>
        /// The converter is needed because a plain object loses which subclass of
        /// VariableTemplateType was used.
        /// </summary>
        [JsonConverter(typeof(TypeConverter))]
        public VariableTemplateType Type { get; set; } = VariableTemplateType.Text;
        public string InitialValue { get; set; }
        /// <summary>For a checkbox, the value the variable gets when it is checked; "true" when not set.</summary>
        public string ValueWhenChecked { get; set; }
        public bool Sensitive { get; set; }
        public string CustomRenderer { get; set; }
        public string[] ListValues { get; set; }
        public bool ListMultiple { get; set; }
        public bool ListRestrict { get; set; }
        /// <summary>
        /// FromScriptParameterInfos always sets this to ExecutionParameter.
        /// </summary>
        public TemplateVariableUsage Usage { get; set; }
        /// <summary>The stages it is prompted for at deployment; none means every stage.</summary>
        public IList<string> PipelineStageNames { get; set; } = [];

        /// <summary>Prompts for a script's parameters, each with its default value.</summary>
        public static IEnumerable<TemplateVariable> FromScriptParameterInfos(IEnumerable<ScriptParameterInfo> parameters) =>
            (parameters ?? []).Select(p => new TemplateVariable
            {
                Name = p.Name,
                Description = p.Description,
                InitialValue = p.DefaultValue,
                Type = VariableTemplateType.Text,
                Usage = TemplateVariableUsage.ExecutionParameter
            });

        /// <summary>A basic type is written as its name ("Text", "List", ...); any other as an object with its type name and properties.</summary>
        private sealed class TypeConverter : JsonConverter<VariableTemplateType>
        {
            /// <summary>
            /// These four are the only types a bare JSON string can name when reading. A name is
            /// matched against each one's description, ignoring case.
            /// </summary>
            private static readonly VariableTemplateType[] BasicTypes = [VariableTemplateType.Text, VariableTemplateType.List, VariableTemplateType.Checkbox, VariableTemplateType.Constant];

            public override void WriteJson(JsonWriter writer, VariableTemplateType value, JsonSerializer serializer)
            {
                if (value == null)
                {
                    writer.WriteNull();
                }
                else if (value.IsBasicType)
                {
                    // The description string is what ReadJson compares against BasicTypes to get
                    // the type back.
                    writer.WriteValue(value.GetDescription().ToString());
                }
                else
                {
                    var obj = JObject.FromObject(value);
                    // AddFirst puts "$type" ahead of the properties that JObject.FromObject wrote.
                    // ReadJson needs this name to choose the class before it reads those
                    // properties.
                    obj.AddFirst(new JProperty("$type", value.GetType().FullName));
                    obj.WriteTo(writer);
                }
            }

            public override VariableTemplateType ReadJson(JsonReader reader, Type objectType, VariableTemplateType existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                // The whole token is loaded so its kind (null, string or object) can pick the
                // reading path.
                var token = JToken.Load(reader);
                if (token.Type == JTokenType.Null)
                    return null;
                if (token.Type == JTokenType.String)
                {
                    var name = token.ToString();
                    // An unknown name throws, so it never comes back as a null type.
                    return BasicTypes.FirstOrDefault(t => string.Equals(t.GetDescription().ToString(), name, StringComparison.OrdinalIgnoreCase))
                        ?? throw new JsonSerializationException($"\"{name}\" is not a variable type.");
                }

                // Any token that is not null, a string or an object fails this cast with
                // InvalidCastException.
                var obj = (JObject)token;
                var typeName = obj.Value<string>("$type");
                // Every loaded assembly is tried. Only a concrete subclass of VariableTemplateType
                // is accepted, and anything else throws.
                var type = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType(typeName ?? string.Empty, false))
                    .FirstOrDefault(t => t != null && t.IsSubclassOf(typeof(VariableTemplateType)) && !t.IsAbstract)
                    ?? throw new JsonSerializationException($"\"{typeName}\" is not a variable type.");
                // "$type" is removed so that ToObject maps only the type's own properties.
                obj.Remove("$type");
                return (VariableTemplateType)obj.ToObject(type);
            }
        }
    }
}
