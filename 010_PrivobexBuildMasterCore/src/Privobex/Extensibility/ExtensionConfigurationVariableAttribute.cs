using System;

namespace Privobex.Extensibility
{
    /// <summary>
    /// Declares a configuration variable of the extension: a system variable of that name (global, or scoped to an
    /// environment or server role) that the extension's components read, set on the extension's configuration page.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExtensionConfigurationVariableAttribute(string name) : Attribute
    {
        public string Name { get; } = name ?? throw new ArgumentNullException(nameof(name));
        public string DefaultValue { get; set; }
        public string Description { get; set; }
        public bool Required { get; set; }
        /// <summary>What the value must be (text, an integer, a whole number); anything when not set.</summary>
        public VariableFunctions.ExpectedValueDataType Type { get; set; }
        /// <summary>An <see cref="ISuggestionProvider"/> whose values the editor offers.</summary>
        public Type SuggestionProvider { get; set; }
    }
}
