/*
 * Builds an edit form for the persistent properties of a type and copies values between an
 * instance and that form. The form is built once, lazily through EditorControl, and that build
 * records each property together with the input chosen for its type. BindToInstance and
 * WriteToInstance both touch EditorControl first so that this list exists, then copy each
 * property's value into its input or parse the input back and set the property. A property whose
 * type gets no input is left out of the form and of both copies.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Editors
{
    /// <summary>
    /// A form for the [Persistent] properties of an extension type: a field per property (text, number, checkbox,
    /// list, password), labelled by its [DisplayName] and described by its [Description].
    /// </summary>
    public class ExtensionEditor
    {
        /// <summary>
        /// Filled only while the form is built, in form order, and read by BindToInstance and
        /// WriteToInstance.
        /// </summary>
        private readonly List<(PropertyInfo property, Element input)> fields = [];
        private SimplePageControl editorControl;

        public ExtensionEditor(Type instanceType) => this.InstanceType = instanceType ?? throw new ArgumentNullException(nameof(instanceType));

        public Type InstanceType { get; }
        /// <summary>What the editor's fields may need to look things up (credentials, the application…).</summary>
        public object EditorContext { get; set; }
        /// <summary>Writes nothing, instead of a note, for a type without properties to edit.</summary>
        public bool HideNoPropertiesMessage { get; set; }

        /// <summary>
        /// Built on first access and cached, so HideNoPropertiesMessage and ShowProperty take
        /// effect only if they are set before then.
        /// </summary>
        public SimplePageControl EditorControl => this.editorControl ??= this.CreateEditorControl();

        protected virtual SimplePageControl CreateEditorControl()
        {
            var control = new SimplePageControl();
            // Reverses the order of the declaring-type groups but keeps the order within each
            // group: groups [A: a1, a2] [B: b1] become b1, a1, a2.
            var properties = Persistence.GetPersistentProperties(this.InstanceType, false).GroupBy(p => p.DeclaringType).Reverse().SelectMany(g => g);
            // GetSetMethod() without arguments returns only a public setter, so a writable
            // property with a non-public setter gets no field.
            foreach (var property in properties.Where(p => p.CanWrite && p.GetSetMethod() != null && this.ShowProperty(p)))
            {
                var input = CreateInput(property);
                // A type that CreateInput doesn't handle gets no field and is never read or
                // written.
                if (input == null)
                    continue;
                this.fields.Add((property, input));
                // The label is the DisplayName, or else the property name, followed by a colon.
                control.Controls.Add(new SlimFormField((property.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? property.Name) + ":", input)
                {
                    HelpText = property.GetCustomAttribute<DescriptionAttribute>()?.Description
                });
            }
            // The note is added only when no field was made.
            if (this.fields.Count == 0 && !this.HideNoPropertiesMessage)
                control.Controls.Add(new P("There are no properties to edit."));
            return control;
        }

        /// <summary>Whether the form has a field for <paramref name="property"/>; all of them by default.</summary>
        protected virtual bool ShowProperty(PropertyInfo property) => true;

        /// <summary>Shows the instance's property values in the fields.</summary>
        public virtual void BindToInstance(object instance)
        {
            // Builds the form if needed so that fields is filled.
            _ = this.EditorControl;
            foreach (var (property, input) in this.fields)
            {
                var value = property.GetValue(instance);
                switch (input)
                {
                    case AhCheckboxInput c:
                        // A null value or one that is not a bool leaves the box unchecked.
                        c.Checked = value as bool? ?? false;
                        break;
                    case AhPasswordInput p:
                        // A SecureString goes to Password, and a string value goes to
                        // PasswordValue as well, with Password left null.
                        p.Password = value as System.Security.SecureString;
                        if (value is string s)
                            p.PasswordValue = s;
                        break;
                    case SelectList l:
                        l.SelectedValue = value?.ToString();
                        break;
                    case AhTextArea a:
                        // A string sequence shows one item per line.
                        a.Value = value is IEnumerable<string> lines ? string.Join(Environment.NewLine, lines) : value?.ToString();
                        break;
                    case AhTextInput t:
                        // Uses the current culture, as WriteToInstance does when parsing back, so
                        // 1.5 shows as "1,5" under a culture with a decimal comma.
                        t.Value = value is IFormattable f ? f.ToString(null, CultureInfo.CurrentCulture) : value?.ToString();
                        break;
                }
            }
        }

        /// <summary>Sets the instance's properties from the fields (what was posted back).</summary>
        public virtual void WriteToInstance(object instance)
        {
            _ = this.EditorControl;
            foreach (var (property, input) in this.fields)
            {
                // A password box left empty (it is never written into the page) keeps the value the instance has.
                if (input is AhPasswordInput { PasswordValue: null or "" })
                    continue;
                // Unwraps Nullable so that an int? field is handled as int.
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                // A text area "a\r\n b \n\n" is split on \n, trimmed of \r and spaces, and
                // stripped of empty lines, giving ["a", "b"]. An empty select or text gives null.
                // A text that Convert.ChangeType can't convert throws, and the property is left
                // unset.
                object value = input switch
                {
                    AhCheckboxInput c => c.Checked,
                    AhPasswordInput p => type == typeof(string) ? p.PasswordValue : p.Password,
                    SelectList l => string.IsNullOrEmpty(l.SelectedValue) ? null : Enum.Parse(type, l.SelectedValue),
                    AhTextArea a => type == typeof(string) ? a.Value : (a.Value ?? string.Empty).Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray(),
                    AhTextInput t => string.IsNullOrEmpty(t.Value) ? null : type == typeof(string) ? t.Value : Convert.ChangeType(t.Value, type, CultureInfo.CurrentCulture),
                    _ => null
                };
                // Null for a non-nullable value type becomes its default, so an empty int field
                // sets 0.
                if (value == null && property.PropertyType.IsValueType && Nullable.GetUnderlyingType(property.PropertyType) == null)
                    value = Activator.CreateInstance(property.PropertyType);
                property.SetValue(instance, value);
            }
        }

        /// <summary>
        /// The checks run in order and the first match wins, so a bool is always a checkbox, even
        /// an encrypted one.
        /// </summary>
        private static Element CreateInput(PropertyInfo property)
        {
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            var required = property.IsDefined(typeof(System.ComponentModel.DataAnnotations.RequiredAttribute), true);
            if (type == typeof(bool))
                return new AhCheckboxInput();
            if (type == typeof(System.Security.SecureString) || property.GetCustomAttribute<PersistentAttribute>(true)?.Encrypted == true)
                return new AhPasswordInput { Required = required };
            // The blank first item lets the user choose no value, which WriteToInstance turns into
            // null.
            if (type.IsEnum)
                return new SelectList(new[] { new SelectListItem(string.Empty, string.Empty) }.Concat(Enum.GetNames(type).Select(n => new SelectListItem(n, n))));
            if (type == typeof(string[]) || type == typeof(IEnumerable<string>))
                return new AhTextArea { Rows = 4 };
            if (type == typeof(string))
                return new AhTextInput { Required = required };
            if (type == typeof(int) || type == typeof(long))
                return new AhTextInput { Required = required, Type = ValidationType.Integer };
            if (type == typeof(decimal) || type == typeof(double))
                return new AhTextInput { Required = required, Type = ValidationType.Number };
            // Any other type gets no input.
            return null;
        }
    }
}
