/*
 * Builds the reference page for built-in variable functions by reflecting over the supplied types.
 * Each type that derives from VariableFunction and has a ScriptAlias attribute becomes a
 * VariableItem, and the items are sorted by name. An item's arguments are its public instance
 * properties that carry VariableFunctionParameter, ordered by that attribute's Index. Each item
 * renders two ways: as an index line (a link, an argument signature and a description) or as a
 * detail block (usage, a parameter table, see-also links and an example). The zip flag hides the
 * heading and wraps code in a code element. A sigil ($, @ or %) chosen from the function kind
 * prefixes each displayed name.
 */
using System.ComponentModel;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Privobex.BuildMaster.Web.Controls;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.ExecutionEngine;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Reference.Functions
{
    [CanonicalUrl("/reference/functions")]
    [AlternateUrl("/reference/functions.zip")]
    [PageTitle("Built-in Functions & Variables")]
    internal sealed class FunctionsListingPage : ExtensibleReferencePageBase
    {
        protected override string TypeCategory => "functions";

        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<FunctionsListingPage>();
        }

        protected override IEnumerable<ExtensibleItem> EnumerateExtensibleItems(IEnumerable<Type> types)
        {
            // Create returns null for types that are rejected, so those are filtered out before
            // sorting; Cast exposes the results as the base item type.
            return types.Select(t => VariableItem.Create(t)).Where(i => i is not null).OrderBy(i => i.Name).Cast<ExtensibleItem>();
        }

        /// <summary>
        /// The star legend matches the marker that AsTableRow puts on required parameters.
        /// </summary>
        protected override Element? BuildItemReferenceElement() => new Div("☆ - indicates that the parameter is required for the function");

        private sealed class VariableItem : ExtensibleItem<VariableFunctionArg, VariableType>
        {
            /// <summary>
            /// The base constructor decides Uninclused; when it is set, attribute reading is
            /// skipped and Create throws the item away.
            /// </summary>
            private VariableItem(Type type)
                : base(type)
            {
                if (this.Uninclused)
                    return;
                this.Variadic = type.GetCustomAttribute<VariadicVariableFunctionAttribute>() is not null;

                // Inserting at index 0 makes the category the first tag, ahead of any tags set by
                // the base.
                var category = type.GetCustomAttribute<CategoryAttribute>()?.Category;
                if (category is not null)
                    this.Tags.Insert(0, category);
            }

            /// <summary>
            /// Returns null for non-function types, types with no ScriptAlias attribute, and items
            /// marked Uninclused; only the first alias attribute is checked for presence.
            /// </summary>
            public static VariableItem Create(Type type)
            {
                if (!type.IsSubclassOf(typeof(VariableFunction)))
                    return null;
                var alias = type.GetCustomAttributes<ScriptAliasAttribute>().FirstOrDefault();
                if (alias == null)
                    return null;

                var item = new VariableItem(type);
                if (item.Uninclused)
                    return null;

                return item;
            }

            public override string TypeCategory => "functions";

            /// <summary>
            /// Properties without a VariableFunctionParameter attribute or marked Uninclused come
            /// back null from Create and are dropped; the rest sort by the attribute's Index.
            /// </summary>
            protected override IEnumerable<VariableFunctionArg> EnumerateArguments(Type type)
            {
                return type.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                    .Select(p => VariableFunctionArg.Create(p))
                    .Where(a => a is not null)
                    .OrderBy(a => a.Index);
            }
            /// <summary>
            /// ScalarVariableFunction is tested first, then VectorVariableFunction; any other
            /// function type maps to Any, which has no sigil.
            /// </summary>
            protected override VariableType GetSubType(Type type)
            {
                if (type.IsSubclassOf(typeof(ScalarVariableFunction)))
                    return VariableType.Scalar;
                else if (type.IsSubclassOf(typeof(VectorVariableFunction)))
                    return VariableType.Vector;
                else
                    return VariableType.Any;
            }

            public VariableType VariableType => this.SubType;
            public bool Variadic { get; }
            public string NameWithIdentifier => (this.SubType switch
            {
                VariableType.Scalar => "$",
                VariableType.Vector => "@",
                VariableType.Map => "%",
                _ => string.Empty
            }) + this.Name;
            public override string Title => this.NameWithIdentifier;

            /// <summary>
            /// Example: a required "a", an optional "b" and Variadic give "(a, [b], ...)". With no
            /// arguments, Variadic gives "(...)" and a non-variadic function gets nothing appended.
            /// </summary>
            private void AppendFormattedArguments(StringBuilder buffer)
            {
                if (this.Arguments.Count > 0)
                {
                    buffer.Append("(");
                    foreach (var arg in this.Arguments)
                    {
                        if (arg.Optional)
                            buffer.Append("[");
                        buffer.Append(arg.ScriptAlias);
                        if (arg.Optional)
                            buffer.Append("]");
                        buffer.Append(", ");
                    }

                    // remove trailing ", "
                    buffer.Remove(buffer.Length - ", ".Length, ", ".Length);

                    // The variadic marker is appended after the trailing separator is trimmed, so
                    // it always follows a single ", ".
                    if (this.Variadic)
                        buffer.Append(", ...");

                    buffer.Append(")");
                }
                else if (this.Variadic)
                    buffer.Append("(...)");
            }

            /// <summary>
            /// Example: a Scalar "Foo" with a required "a" and an optional "b" gives "$Foo(a,
            /// [b])".
            /// </summary>
            private string FormatUsage()
            {
                var buffer = new StringBuilder();
                buffer.Append(this.NameWithIdentifier);

                this.AppendFormattedArguments(buffer);

                return buffer.ToString();
            }

            /// <summary>
            /// The link carries the sigil name, so the arguments span holds only the parenthesised
            /// part; the href is relative, as "functions/" followed by RelativeUrl.
            /// </summary>
            public override ISimpleControl ToIndexControl()
            {
                var buffer = new StringBuilder();
                this.AppendFormattedArguments(buffer);

                return new SimplePageControl(
                    new A($"{this.TypeCategory}/{this.RelativeUrl}", this.NameWithIdentifier)
                    {
                        Class = "doc-item-link"
                    },
                    new Span(buffer.ToString())
                    {
                        Class = "doc-item-arguments"
                    },
                    " - ",
                    new Span(this.Description ?? "(no description")
                );
            }

            /// <summary>
            /// With zip true, the H2 title is hidden and the usage and example text sit in a code
            /// element inside Pre.
            /// </summary>
            public override ISimpleControl ToControl(IList<ExtensibleItem> allItems, bool zip)
            {
                var container = new Div(
                    new H2(this.NameWithIdentifier)
                    {
                        Visible = !zip
                    },
                    new P(this.Description ?? "(none)"),
                    new H4("Script usage:"),
                    new Div(
                        !zip
                        ? new Pre(this.FormatUsage())
                        : new Pre(new Element("code", this.FormatUsage()))
                    )
                    {
                        IsIdRequired = false
                    }
                );

                // The table also appears for a variadic function with no declared arguments, in
                // which case it holds only the "..." row.
                if (this.Arguments.Any() || this.Variadic)
                {
                    var tableRows = this.Arguments.Select(p => p.AsTableRow(this)).ToList();
                    if (this.Variadic)
                    {
                        // The description falls back from the Description attribute, to
                        // DisplayName, to the property name split before inner capitals. Example:
                        // "ExtraValues" becomes "Extra Values". If GetProperty finds nothing, prop
                        // is null and the name split is used.
                        var attribute = this.Type.GetCustomAttribute<VariadicVariableFunctionAttribute>();
                        var prop = this.Type.GetProperty(attribute.VariadicPropertyName);

                        var propDescription =
                            prop?.GetCustomAttribute<DescriptionAttribute>()?.Description
                            ?? prop?.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName
                            ?? Regex.Replace(attribute.VariadicPropertyName ?? "", "(\\B[A-Z])", " $1");

                        tableRows.Add(
                            new Tr(
                                new Td(new Span("...")),
                                new Td(new Span(propDescription))
                            )
                        );
                    }

                    AhControls.Add(container.Controls,
                        new H4("Parameters:"),
                        new Table(
                            new Tr(new Th("Name"), new Th("Description")),
                            tableRows
                        )
                        {
                            Class = "styled-table"
                        }
                    );
                }

                if (this.SeeAlso.Any())
                {
                    // Items keep their order from allItems, not from SeeAlso; the "../" prefix
                    // makes each link relative to the parent of this detail page.
                    var seeAlso = allItems.Where(i => this.SeeAlso.Select(s => s.Type).Contains(i.Type));

                    container.Controls.Add(
                        new Div(
                            new H4("See also:"),
                            new Ul(seeAlso.Select(i => new Li(new A(i.Name) { Href = "../" + i.RelativeUrl })))
                        )
                        {
                            Class = "see-also"
                        }
                    );
                }

                // The example section is added only when ExampleText has content.
                if (!string.IsNullOrEmpty(this.ExampleText))
                {
                    AhControls.Add(container.Controls,
                        new H4("Example:"),
                        !zip
                            ? new Pre(this.ExampleText)
                            : new Pre(new Element("code", this.ExampleText))
                    );
                }

                return container;
            }
        }

        private sealed class VariableFunctionArg : ExtensibleItemArgument
        {
            /// <summary>
            /// Without the attribute, Index and Optional stay at 0 and false, but Create rejects
            /// such arguments anyway.
            /// </summary>
            private VariableFunctionArg(PropertyInfo prop)
                : base(prop)
            {
                var attribute = this.Attributes.OfType<VariableFunctionParameterAttribute>().FirstOrDefault();
                if (attribute is null)
                    return;

                this.Index = attribute.Index;
                this.Optional = attribute.Optional;
            }

            public static VariableFunctionArg Create(PropertyInfo prop)
            {
                var arg = new VariableFunctionArg(prop);
                if (arg.Uninclused)
                    return null;

                // The attribute is checked a second time here to reject properties that lack it.
                var attribute = arg.Attributes.OfType<VariableFunctionParameterAttribute>().FirstOrDefault();
                if (attribute is null)
                    return null;

                return arg;
            }

            public int Index { get; private set; }
            public bool Optional { get; private set; }
            /// <summary>
            /// The name prefers ScriptAlias, then DisplayName, then the property's own name.
            /// </summary>
            public string Name => AH.CoalesceString(this.ScriptAlias, this.DisplayName, this.Info?.Name);


            /// <summary>
            /// Required parameters get the star prefix. The description falls back to DisplayName
            /// and then to the property name split into words, so "MaxLength" becomes "Max Length".
            /// </summary>
            public override Tr AsTableRow(ExtensibleItem item) => new Tr(
                new Td(
                    new Span("☆ ") { Visible = !this.Optional },
                    new Span(this.Name)
                    ),
                new Td(new Span(AH.CoalesceString(this.Description,
                    this.DisplayName,
                    // convert camel/pascal case to separate words
                    Regex.Replace(this.Info?.Name ?? "", "(\\B[A-Z])", " $1")))));
        }

        private enum VariableType
        {
            Scalar,
            Vector,
            Map,
            Any
        }
    }
}
