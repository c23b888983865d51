using System.Collections.Generic;
using System.Threading;
using Privobex.Documentation;

namespace Privobex.Extensibility.VariableTemplates
{
    /// <summary>
    /// How a template variable is prompted for: the basic kinds (<see cref="Text"/>, <see cref="List"/>,
    /// <see cref="Checkbox"/>, and <see cref="Constant"/>, which is set, not prompted for), or an extension's
    /// kind, such as a list whose values come from a source (<see cref="DynamicListVariableType"/>).
    /// </summary>
    public abstract class VariableTemplateType
    {
        public static VariableTemplateType Text { get; } = new BasicType("Text");
        public static VariableTemplateType List { get; } = new BasicType("List");
        public static VariableTemplateType Checkbox { get; } = new BasicType("Checkbox");
        public static VariableTemplateType Constant { get; } = new BasicType("Constant");

        /// <summary>
        /// One of the four basic kinds, which are named by their description.
        /// </summary>
        public bool IsBasicType => this is BasicType;

        public abstract RichDescription GetDescription();

        private sealed class BasicType(string name) : VariableTemplateType
        {
            public override RichDescription GetDescription() => new(name);
        }
    }

    /// <summary>
    /// A list variable whose values are read from a source when it is prompted for.
    /// </summary>
    public abstract class DynamicListVariableType : VariableTemplateType
    {
        /// <summary>
        /// The values to choose from where the variable is prompted for.
        /// </summary>
        public abstract IAsyncEnumerable<string> EnumerateListValuesAsync(VariableTemplateContext context, CancellationToken cancellationToken = default);
    }
}
