/*
 * Builds the property form for a variable template type. Because the constructor is protected,
 * callers obtain one through GetEditor.
 */
using System;
using Privobex.Extensibility.VariableTemplates;

namespace Privobex.Web.Editors
{
    /// <summary>The form for the properties of a variable template type type.</summary>
    public class VariableTemplateTypeEditor : ExtensionEditor
    {
        protected VariableTemplateTypeEditor(Type type) : base(type)
        {
        }

        public static VariableTemplateTypeEditor GetEditor(Type type)
        {
            ArgumentNullException.ThrowIfNull(type);
            // Only VariableTemplateType or a type derived from it passes; anything else gets an
            // ArgumentException that names the rejected type.
            if (!typeof(VariableTemplateType).IsAssignableFrom(type))
                throw new ArgumentException($"{type.Name} is not a variable template type.", nameof(type));

            return new VariableTemplateTypeEditor(type);
        }
    }
}
