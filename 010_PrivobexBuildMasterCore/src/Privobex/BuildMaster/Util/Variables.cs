using System;
using Privobex.ExecutionEngine;

namespace Privobex.BuildMaster.Util
{
    public static class Variables
    {
        /// <summary>
        /// What a variable form's name and value become in the database: the name without its sigil, the value type
        /// code (S, V or M) and the value text as UTF-8.
        /// </summary>
        public sealed class VariableInputParseResult
        {
            internal VariableInputParseResult(RuntimeVariableName name, string value)
            {
                this.Name = name;
                this.Value = PrivobexLib.UTF8Encoding.GetBytes(value ?? string.Empty);
            }

            public RuntimeVariableName Name { get; }
            public string VariableTypeCode => this.Name.Type switch
            {
                RuntimeValueType.Vector => "V",
                RuntimeValueType.Map => "M",
                _ => "S"
            };
            public byte[] Value { get; }
        }

        /// <summary>
        /// Reads a name as $name, @name or %name; a name without a sigil takes its type from the value, a vector for
        /// @(...) and a map for %(...), else a scalar.
        /// </summary>
        /// <exception cref="ArgumentException">The name is not a legal variable name.</exception>
        public static VariableInputParseResult ExtractVariableData(string name, string value)
        {
            name = name?.Trim() ?? string.Empty;
            var parsed = RuntimeVariableName.TryParse(name);
            if (parsed == null)
            {
                var trimmed = value?.TrimStart() ?? string.Empty;
                var type = trimmed.StartsWith("@(", StringComparison.Ordinal) ? RuntimeValueType.Vector
                    : trimmed.StartsWith("%(", StringComparison.Ordinal) ? RuntimeValueType.Map
                    : RuntimeValueType.Scalar;
                parsed = new RuntimeVariableName(name, type);
            }

            return new VariableInputParseResult(parsed, value);
        }
    }
}
