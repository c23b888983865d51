using System;
using System.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Extensibility.VariableTemplates
{
    /// <summary>
    /// The prompt for one template variable: a field labelled with the variable's name holding the input its type
    /// calls for; <see cref="Value"/> is what was entered, as variable text (a list of several values as @(a, b)).
    /// </summary>
    public sealed class VariableTemplateInput : SimplePageControl
    {
        private readonly Func<string> getValue;

        internal VariableTemplateInput(TemplateVariable variable, object input, Func<string> getValue)
            : base(new SlimFormField("$" + variable.Name + ":", input) { HelpText = variable.Description })
        {
            this.getValue = getValue;
        }

        public string Value => this.getValue();
    }

    public static class VariableTemplateTypeInputs
    {
        /// <summary>
        /// The input for the variable, holding the value the context already has for it, else its initial value:
        /// a checkbox, a list (its own values, or a dynamic list's looked up as the user types), a password box for a
        /// sensitive value, the fixed text of a constant, or a text box.
        /// </summary>
        public static VariableTemplateInput CreateInput(this VariableTemplateType type, TemplateVariable variable, VariableTemplateContext context)
        {
            ArgumentNullException.ThrowIfNull(variable);
            var initialValue = context?.Variables.TryGetValue(variable.Name, out var given) == true ? given : variable.InitialValue;

            if (type == VariableTemplateType.Constant)
                return new VariableTemplateInput(variable, new Code(initialValue ?? string.Empty), () => initialValue);

            if (type == VariableTemplateType.Checkbox)
            {
                var checkbox = new AhCheckboxInput { Checked = bool.TryParse(initialValue, out var isChecked) && isChecked };
                return new VariableTemplateInput(variable, checkbox, () => checkbox.Checked ? "true" : "false");
            }

            if (type == VariableTemplateType.List || type is DynamicListVariableType)
            {
                var list = new Select2 { AllowMultiple = variable.ListMultiple, AllowOptionCreation = !variable.ListRestrict, Required = variable.Required };
                if (type is DynamicListVariableType dynamicList)
                {
                    list.GetOptionsAsync = (term, _) => dynamicList.EnumerateListValuesAsync(context)
                        .Where(v => string.IsNullOrEmpty(term) || v.Contains(term, StringComparison.OrdinalIgnoreCase))
                        .Select(v => new Option(v));
                }
                else
                {
                    list.Items.AddRange((variable.ListValues ?? []).Select(v => new Option(v)));
                }

                var initialValues = ParseList(initialValue);
                if (variable.ListMultiple)
                    list.SelectedValues = initialValues;
                else if (initialValues.Length > 0)
                    list.SelectedValues = [initialValues[0]];

                return new VariableTemplateInput(
                    variable,
                    list,
                    () => variable.ListMultiple ? (list.SelectedValues.Any() ? "@(" + string.Join(", ", list.SelectedValues) + ")" : null) : list.SelectedValue
                );
            }

            if (variable.Sensitive)
            {
                var password = new AhPasswordInput { Required = variable.Required, PasswordValue = initialValue };
                return new VariableTemplateInput(variable, password, () => password.PasswordValue);
            }

            var text = new AhTextInput { Required = variable.Required, Value = initialValue };
            return new VariableTemplateInput(variable, text, () => text.Value);
        }

        /// <summary>
        /// The values of a list variable's text: @(a, b) gives a and b, any other text itself, nothing gives none.
        /// </summary>
        private static string[] ParseList(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return [];
            if (value.StartsWith("@(", StringComparison.Ordinal) && value.EndsWith(')'))
                return value[2..^1].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return [value];
        }
    }
}
