/*
 * Builds the reference listing of operations. Incoming types become DocItem entries, keeping only
 * Operation subclasses that have script aliases, sorted by item type and then by name. Each
 * DocItem collects its documented public properties as DocItemProperty arguments. It then renders
 * a section with a script-usage snippet, an argument table, notes, see-also links and an example.
 * The zip flag hides the heading and wraps code blocks in a code element.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;
using System.Web;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Reference.Operations
{
    [CanonicalUrl("/reference/operations")]
    [AlternateUrl("/reference/operations.zip")]
    [PageTitle("Built-in Operations")]
    internal sealed class OperationsListingPage : ExtensibleReferencePageBase
    {
        protected override string TypeCategory => "operations";

        public static new string BuildUrl() => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<OperationsListingPage>();

        /// <summary>
        /// DocItem.Create returns null for types that are not operations or have no aliases, so
        /// those nulls are filtered out before sorting.
        /// </summary>
        protected override IEnumerable<ExtensibleItem> EnumerateExtensibleItems(IEnumerable<Type> types)
        {
            return types
                .Select(t => DocItem.Create(t))
                .Where(i => i != null)
                .OrderBy(i => i.ItemType)
                .ThenBy(i => i.Name)
                .Cast<ExtensibleItem>();
        }
        /// <summary>
        /// Legend for the key and star markers that AsTableRow puts in front of argument names.
        /// </summary>
        protected override Element BuildItemReferenceElement()
        {
            return new Div(
                "☆ - indicates that an argument is required for the operation",
                new LiteralHtml("<br />"),
                "🔑 - indicates that an argument is a unique key for the operation"
            );
        }

        /// <summary>
        /// One documented argument of an operation, built from a public property, with its
        /// script-facing type name derived from the property's .NET type.
        /// </summary>
        private sealed class DocItemProperty : ExtensibleItemArgument
        {
            /// <summary>
            /// Script-facing names for primitive property types. char, string and SecureString all
            /// display as "text". Enums reuse the int entry through GetTypeName.
            /// </summary>
            private static readonly Dictionary<Type, string> Aliases = new()
            {
                { typeof(int), "integer" },
                { typeof(bool), "true/false" },
                { typeof(char), "text" },
                { typeof(string), "text" },
                { typeof(SecureString), "text" },
                { typeof(decimal), "decimal" },
                { typeof(double), "double" }
            };

            /// <summary>
            /// When the base marks the property Uninclused, the constructor stops early and leaves
            /// PropertyName and TypeName null. Create discards such items anyway.
            /// </summary>
            private DocItemProperty(PropertyInfo prop)
                : base(prop)
            {
                if (this.Uninclused)
                    return;

                var attributes = this.Attributes;

                this.PropertyName = this.Info.Name;
                this.DisableVariableExpansion = attributes.OfType<DisableVariableExpansionAttribute>().FirstOrDefault() != null;
                this.TypeName = GetTypeName(this.Info.PropertyType);
            }

            /// <summary>
            /// Returns null unless the property is included, has a ScriptAlias attribute or is
            /// named Template (any case), and is neither Undisclosed nor marked EditorBrowsable
            /// Never.
            /// </summary>
            public static DocItemProperty Create(PropertyInfo info)
            {
                var item = new DocItemProperty(info);
                if (item.Uninclused)
                    return null;

                if (!item.Attributes.OfType<ScriptAliasAttribute>().Any() && !string.Equals(info.Name, "Template", StringComparison.OrdinalIgnoreCase))
                    return null;
                if (item.Attributes.OfType<UndisclosedAttribute>().Any() || item.Attributes.OfType<EditorBrowsableAttribute>().Any(e => e.State == EditorBrowsableState.Never))
                    return null;

                return item;
            }

            public bool UniqueKey { get; }
            public bool DisableVariableExpansion { get; }
            public string PropertyName { get; }
            public string TypeName { get; }

            /// <summary>
            /// Renders the name cell with its markers, the type, the script alias and the notes.
            /// The name falls back to ScriptAlias when DisplayName is null. "(default)" appears
            /// when the operation's DefaultProperty matches this property name, ignoring case.
            /// </summary>
            public override Tr AsTableRow(ExtensibleItem item)
            {
                return new Tr(
                    new Td(
                        new Span("🔑 ") { Visible = this.UniqueKey },
                        new Span("☆ ") { Visible = this.Required },
                        new Span("⇒ ") { Visible = this.OutputVariable },
                        new Span(this.DisplayName ?? this.ScriptAlias),
                        new I(" (default)") { Visible = string.Equals(item.DefaultProperty, this.PropertyName, StringComparison.OrdinalIgnoreCase) }
                    ),
                    new Td(new Pre(this.TypeName)),
                    new Td(new Pre(this.ScriptAlias)),
                    new Td(
                        new Span(new LiteralHtml(this.Description ?? "")),
                        new Span(" " + this.DefaultValueNote) { Visible = !string.IsNullOrEmpty(this.DefaultValueNote) },
                        new Span(" Variables are not expanded within the contents of this property.") { Visible = this.DisableVariableExpansion },
                        new Span(" This argument is the unique key for this operation, which means it must uniquely identify the target of the operation.") { Visible = this.UniqueKey },
                        new Span(" This argument is required.") { Visible = this.Required }
                    )
                );
            }

            /// <summary>
            /// Resolves a display name recursively. For example, int? unwraps to int and gives
            /// "integer", and string[] gives "@(text)". List&lt;bool&gt; falls through to the
            /// IEnumerable branch and gives "@(true/false)". Any other type returns its bare .NET
            /// name.
            /// </summary>
            private static string GetTypeName(Type type)
            {
                var nullableType = Nullable.GetUnderlyingType(type);
                if (nullableType != null)
                    return GetTypeName(nullableType);

                if (type.IsEnum)
                    return Aliases[typeof(int)];

                if (type.IsGenericType)
                {
                    var gt = type.GetGenericTypeDefinition();
                    // Only the two dictionary interfaces get the map notation. A concrete generic
                    // type is checked against the later branches instead.
                    if (gt == typeof(IReadOnlyDictionary<,>) || gt == typeof(IDictionary<,>))
                        return "%(key1: value1, ...)";
                }

                if (type.IsArray)
                    return "@(" + GetTypeName(type.GetElementType()) + ")";

                if (Aliases.TryGetValue(type, out var alias))
                    return alias;

                // Takes the first generic argument as the element type. For a type with several
                // generic arguments, only the first one is shown.
                if (typeof(System.Collections.IEnumerable).IsAssignableFrom(type) && type.IsGenericType)
                    return "@(" + GetTypeName(type.GetGenericArguments().First()) + ")";

                return type.Name;
            }
        }

        /// <summary>
        /// An operation type documented for the listing, exposing the base class's arguments as
        /// Properties and its subtype as ItemType.
        /// </summary>
        private sealed class DocItem : ExtensibleItem<DocItemProperty, DocItemType>
        {
            private DocItem(Type type)
                : base(type)
            {
            }

            public IList<DocItemProperty> Properties => this.Arguments;
            public DocItemType ItemType => this.SubType;
            public override string TypeCategory => "operations";

            /// <summary>
            /// Rejects non-Operation types before construction and discards items that are
            /// Uninclused or have no aliases. FormatAliases relies on at least one alias existing.
            /// </summary>
            public static DocItem Create(Type type)
            {
                if (!type.IsSubclassOf(typeof(Operation)))
                    return null;

                var item = new DocItem(type);
                if (item.Uninclused || !item.Aliases.Any())
                    return null;

                return item;
            }

            /// <summary>
            /// Builds the operation's section. The aliases snippet is already HTML-encoded by
            /// FormatAliases, so it is inserted as literal HTML.
            /// </summary>
            public override ISimpleControl ToControl(IList<ExtensibleItem> allItems, bool zip)
            {
                var controls = new Div(
                   new H2(this.Name) { Visible = !zip },
                   new P(this.Description ?? "(none)"),
                   new H4("Script usage:")
                )
                { IsIdRequired = false };

                if (zip)
                    controls.Controls.Add(new Pre(new Element("code", new LiteralHtml(this.FormatAliases()))));
                else
                    controls.Controls.Add(new Pre(new LiteralHtml(this.FormatAliases())));

                // With no namespace, aliases are shown bare, so a note explains the optional
                // namespace prefix taken from the type's ScriptNamespace attribute.
                if (this.Namespace == null)
                {
                    var ns = ScriptNamespaceAttribute.GetScriptNamespace(this.Type);
                    controls.Controls.Add(
                        new P("This operation may be prefixed with ", new Element("code", ns + "::"), ", although this is a built-in namespace and isn't really necessary.")
                    );
                }

                if (this.Properties.Any())
                {
                    controls.Controls.Add(
                        new H4("Arguments:"),
                        new Table(
                            new Tr(
                                new Th("Name"),
                                new Th("Format"),
                                new Th("Script Usage"),
                                new Th("Usage Notes")
                            ),
                            this.Properties.Select(p => p.AsTableRow(this))
                        )
                        {
                            Class = "styled-table"
                        }
                    );
                }

                if (this.Notes.Any())
                {
                    controls.Controls.AddRange(
                        this.Notes.Select(n =>
                            new P(
                                new B(n.Heading ?? "Note", ": "),
                                n.Text
                            )
                            {
                                Class = "info"
                            }
                        )
                    );
                }

                if (this.SeeAlso.Any())
                {
                    // Links are drawn from allItems by matching types, so a see-also type that is
                    // not in the listing produces no link.
                    var links = allItems.Where(i => this.SeeAlso.Select(s => s.Type).Contains(i.Type));

                    controls.Controls.Add(
                        new Div(
                            new H4("See also:"),
                            new Ul(links.Select(i => new Li(new A(i.Name) { Href = "../" + i.RelativeUrl })))
                        )
                        {
                            Class = "see-also"
                        }
                    );
                }

                if (!string.IsNullOrEmpty(this.ExampleText))
                {
                    controls.Controls.Add(new H4("Example:"));
                    if (zip)
                        controls.Controls.Add(new Pre(new Element("code", this.ExampleText)));
                    else
                        controls.Controls.Add(new Pre(this.ExampleText));
                }

                return controls;
            }
            /// <summary>
            /// Builds a usage snippet from the first alias only, prefixed with "Namespace::" when a
            /// namespace is set. Duplicates after prefixing are removed with ordinal comparison.
            /// </summary>
            private string FormatAliases()
            {
                var sb = new StringBuilder();
                var aliases = this.Aliases.Select(a => this.Namespace == null ? a : this.Namespace + "::" + a).Distinct(StringComparer.Ordinal).ToList();

                // With no arguments, this gives "Alias [DefaultArgument] ();". A custom argument
                // mapper adds placeholder argument lines inside the parentheses.
                if (this.Properties.Count == 0)
                {
                    sb.Append(aliases.First());
                    sb.Append(" [DefaultArgument] (");

                    if (this.CustomArgumentMapper)
                    {
                        sb.AppendLine();
                        sb.AppendLine("\t[Arg1: Arg1Value],");
                        sb.AppendLine("\t[Arg2: Arg2Value],");
                        sb.AppendLine("\t[OutputArgument => $CustomVariable]");
                    }

                    sb.AppendLine(");");
                }
                else if (this.Properties.Count == 1 && this.Properties.First().Required)
                {
                    sb.Append(aliases.First());
                    sb.AppendLine(HttpUtility.HtmlEncode(" <" + this.Properties.First().TypeName + ">;"));
                    sb.AppendLine();
                }
                else
                {
                    // Otherwise each argument gets its own line, and optional ones are bracketed.
                    // For example, a required Name string and an optional Count int give "Alias(",
                    // "\tName: &lt;text&gt;,", "\t[Count: &lt;integer&gt;]" and ");".
                    sb.Append(aliases.First());
                    sb.AppendLine("(");
                    foreach (var prop in this.Properties)
                    {
                        var prefix = prop.Required ? "" : "[";
                        var suffix = prop.Required ? "" : "]";
                        sb.AppendLine(HttpUtility.HtmlEncode($"\t{prefix}{prop.ScriptAlias}: <{prop.TypeName}>{suffix},"));
                    }
                    // Removes the comma after the last argument. It steps back past the comma and
                    // the newline that AppendLine just wrote.
                    sb.Remove(sb.Length - ("," + Environment.NewLine).Length, 1);
                    sb.AppendLine(");");
                    sb.AppendLine();
                }
                return sb.ToString();
            }

            /// <summary>
            /// Public instance properties that pass DocItemProperty.Create, ordered so UniqueKey
            /// ones come first.
            /// </summary>
            private static IEnumerable<DocItemProperty> EnumerateProperties(Type type)
            {
                return type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                    .Select(DocItemProperty.Create)
                    .Where(p => p != null)
                    .OrderByDescending(p => p.UniqueKey);
            }

            /// <summary>
            /// When the only documented property is named Template, the arguments are taken from
            /// the public properties of that property's type instead.
            /// </summary>
            protected override IEnumerable<DocItemProperty> EnumerateArguments(Type type)
            {
                var uncorrected = EnumerateProperties(type).ToList();

                if (uncorrected.Count == 1 && string.Equals(uncorrected[0].PropertyName, "Template", StringComparison.OrdinalIgnoreCase))
                {
                    return EnumerateProperties(uncorrected[0].Info.PropertyType);
                }

                return uncorrected;
            }
            protected override DocItemType GetSubType(Type type) => DocItemType.Default;
        }

        private enum DocItemType
        {
            Default
        }
    }
}
