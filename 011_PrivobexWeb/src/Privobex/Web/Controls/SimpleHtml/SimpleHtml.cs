/*
 * Typed HTML controls built on Element and ISimpleControl. Most classes fix a tag name in their
 * constructor and map properties onto entries of Attributes, so a value set before writing appears
 * as an attribute when Element.WriteHtml runs. Select keeps options both in Items and as Option
 * children, holds a preset value until a matching option exists, takes posted values through
 * ISimplePostControl, and stores the result of RunValidationAsync. That stored result is why
 * validation must run before writing: only then is a message span printed after the tag. The
 * script and style blocks implement ISimpleControl directly and write their tags themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.Web.ClientResources;

namespace Privobex.Web.Controls.SimpleHtml
{
    public class Ul : Element
    {
        public Ul() : base("ul") { }
        public Ul(object content) : base("ul", content) { }
        public Ul(params object[] content) : base("ul", content) { }
        /// <summary>
        /// The sequence goes to the object-content constructor, and the control collection adds its
        /// items one by one.
        /// </summary>
        public Ul(IEnumerable<Li> items) : base("ul", items) { }
        public Ul(params Li[] items) : base("ul", items) { }
    }

    public class A : Element
    {
        /// <summary>The text of <see cref="A(string)"/>, until the link gets another href or content.</summary>
        private string singleText;

        public A() : base("a") { }
        /// <summary>A link to <paramref name="hrefOrText"/>; when an href is then set and the link has no content, the text is its content.</summary>
        public A(string hrefOrText) : base("a")
        {
            // Href is set while singleText is still null, so this first set adds no child; the
            // text is stored only afterwards.
            this.Href = hrefOrText;
            this.singleText = hrefOrText;
        }
        public A(string href, object content) : base("a", content) => this.Href = href;
        public A(string href, params object[] content) : base("a", content) => this.Href = href;
        public A(params object[] content) : base("a", content) { }

        public string Href
        {
            get => this.Attributes["href"];
            set
            {
                // Text is added only when a different href arrives and nothing was added yet. For
                // example, new A("Home") followed by Href = "/home" gives a link to /home showing
                // Home. Setting Href to "Home" again leaves the link without text.
                if (this.singleText != null && value != this.singleText && this.Controls.Count == 0)
                    this.Controls.Add(this.singleText);
                // Cleared on every set, so the stored text is offered once; later href changes add
                // nothing.
                this.singleText = null;
                this.Attributes["href"] = value;
            }
        }
        public string Target
        {
            get => this.Attributes["target"];
            set => this.Attributes["target"] = value;
        }
    }

    public class Img : Element
    {
        public Img() : base("img") { }
        public Img(string src) : base("img") => this.Src = src;
        public Img(string src, string alt) : this(src) => this.Alt = alt;

        public string Src
        {
            get => this.Attributes["src"];
            set => this.Attributes["src"] = value;
        }
        public string Alt
        {
            get => this.Attributes["alt"];
            set => this.Attributes["alt"] = value;
        }
    }

    /// <summary>A script written into the page.</summary>
    public class JavascriptBlock : ISimpleControl
    {
        public JavascriptBlock(string script) => this.Script = script;
        public string Script { get; set; }
        public bool Visible { get; set; } = true;

        public void WriteHtml(SlimHtmlTextWriter writer)
        {
            // Nothing is written when hidden or when the script is null or empty; the script goes
            // out unencoded between the tags.
            if (this.Visible && !string.IsNullOrEmpty(this.Script))
                writer.Write("<script type=\"text/javascript\">" + this.Script + "</script>");
        }
    }

    public class StyleBlock : ISimpleControl
    {
        public StyleBlock(string css) => this.Css = css;
        public string Css { get; set; }
        public bool Visible { get; set; } = true;

        public void WriteHtml(SlimHtmlTextWriter writer)
        {
            // Same rule as the script block: hidden or empty CSS writes nothing, and the CSS is
            // not encoded.
            if (this.Visible && !string.IsNullOrEmpty(this.Css))
                writer.Write("<style type=\"text/css\">" + this.Css + "</style>");
        }
    }

    /// <summary>Calls a jQuery plugin on an element once the document is ready: <c>$('#id').plugin(options)</c>.</summary>
    public class JQueryInvocation : ISimpleControl
    {
        private readonly Element target;
        private readonly string functionName;
        private readonly object options;

        public JQueryInvocation(Element target, string functionName, object options = null)
        {
            this.target = target ?? throw new ArgumentNullException(nameof(target));
            // The script selects the element by its id, so the target must write one; reading ID
            // at write time assigns one through SimplePageBase.NextControlId if none was set.
            this.target.IsIdRequired = true;
            this.functionName = functionName;
            this.options = options;
        }

        public void WriteHtml(SlimHtmlTextWriter writer)
        {
            // With no options the plugin is called without arguments: target id x and function
            // tooltip give $('#x').tooltip(). Otherwise the options are serialized as a JSON
            // literal inside the parentheses.
            var args = this.options == null ? string.Empty : Newtonsoft.Json.JsonConvert.SerializeObject(this.options);
            writer.Write($"<script type=\"text/javascript\">$(function(){{$('#{this.target.ID}').{this.functionName}({args});}});</script>");
        }
    }

    /// <summary>A link that opens in a new browser window.</summary>
    public class PopupHyperlink : A
    {
        public PopupHyperlink() { }
        public PopupHyperlink(string href, params object[] content) : base(href, content) { }

        public bool ScrollBars { get; set; } = true;
        public int Width { get; set; } = 900;
        public int Height { get; set; } = 700;

        protected internal override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // Rebuilt on each write, so Width, Height and ScrollBars changed after construction
            // still apply; the defaults give 'width=900,height=700,scrollbars=yes,resizable=yes'.
            // The trailing return false keeps the browser from also following the href in the
            // current window.
            this.Attributes["onclick"] = $"window.open(this.href, '_blank', 'width={this.Width},height={this.Height},scrollbars={(this.ScrollBars ? "yes" : "no")},resizable=yes'); return false;";
            base.WriteHtml(writer);
        }
    }

    /// <summary>A trail of links (an element given as text only is written without a link).</summary>
    public class Breadcrumb : Element
    {
        public Breadcrumb() : base("ol") => this.Classes.Add("breadcrumb");
        public Breadcrumb(params object[] content) : base("ol", content) => this.Classes.Add("breadcrumb");

        public Breadcrumb Add(string text, string href)
        {
            // A null href gives a plain Span item, otherwise a link. Either way the Li is appended
            // and the breadcrumb is returned, so calls can be chained.
            this.Controls.Add(new Li(href == null ? new Span(text) : new A(href, text)));
            return this;
        }
    }

    public class Select : Element, ISimplePostControl, IValidatingControl
    {
        /// <summary>
        /// Result of the last validation run, written after the tag by WriteHtml; while it is null
        /// no message appears.
        /// </summary>
        private ValidationResults validation;

        public Select() : base("select") { }
        /// <summary>A select of the options given, singly or as sequences.</summary>
        public Select(params object[] options) : base("select") => this.Items.AddRange(Flatten(options));

        /// <summary>
        /// Options are kept and sequences, including nested arrays, are walked recursively;
        /// anything else, null included, yields nothing. A string is walked as characters and so
        /// also adds nothing.
        /// </summary>
        private static IEnumerable<Option> Flatten(object content) => content switch
        {
            Option o => [o],
            System.Collections.IEnumerable e => e.Cast<object>().SelectMany(Flatten),
            _ => []
        };

        /// <summary>
        /// Written grouped by OptGroup in WriteInnerHtml; options added as child controls are
        /// written afterwards, ungrouped.
        /// </summary>
        public List<Option> Items { get; } = [];
        /// <summary>The options: the items, and options added as child controls.</summary>
        internal IEnumerable<Option> Options => this.Items.Concat(this.Controls.OfType<Option>());
        /// <summary>The value set last, kept while it is not (yet) an option.</summary>
        private string presetValue;

        public void Add(Option option) => this.Items.Add(option);

        public bool Required { get; set; }
        public Func<string, ValidationResults> ServerValidate { get; set; }
        public bool ServerValidateIfNullOrEmpty { get; set; }

        public string SelectedValue
        {
            // Tried in order: a selected option, an option whose value equals the preset, the
            // preset itself when unlisted values are accepted, then the first option. With options
            // a and b, preset c and no unlisted values, the result is a. With no options and no
            // preset, the result is null.
            get => (this.Options.FirstOrDefault(o => o.Selected) ?? this.Options.FirstOrDefault(o => o.Value == this.presetValue))?.Value
                ?? (this.AcceptsUnlistedValues ? this.presetValue : null) ?? this.Options.FirstOrDefault()?.Value;
            set
            {
                // Kept so that a value set before its option exists is still applied when
                // WriteInnerHtml runs.
                this.presetValue = value;
                foreach (var o in this.Options)
                    o.Selected = o.Value == value;
            }
        }

        string ISimplePostControl.Key
        {
            // The name attribute doubles as the post key.
            get => this.Attributes["name"];
            set => this.Attributes["name"] = value;
        }
        /// <summary>Whether a posted value that isn't among the items is added (values typed in, or looked up as typed).</summary>
        internal virtual bool AcceptsUnlistedValues => false;

        void ISimplePostControl.SetValues(string[] values)
        {
            // The preset is dropped so that posted values decide the selection.
            this.presetValue = null;
            if (this.AcceptsUnlistedValues)
                this.Items.AddRange(values.Where(v => !string.IsNullOrEmpty(v) && this.Options.All(o => o.Value != v)).Select(v => new Option(v, v)));
            foreach (var o in this.Options)
                o.Selected = values.Contains(o.Value);
        }

        Task<ValidationResults> IValidatingControl.RunValidationAsync()
        {
            // A multi-select's check is given all its selected values, joined by commas.
            var value = this is Select2 { AllowMultiple: true } multiple ? string.Join(",", multiple.SelectedValues) : this.SelectedValue;
            // A required field with an empty value fails with "Required" before any custom check
            // runs. The custom check runs for nonempty values, or for empty ones only with
            // ServerValidateIfNullOrEmpty, and then receives null instead of an empty string.
            this.validation = this.Required && string.IsNullOrEmpty(value) ? new ValidationResults(false, "Required")
                : this.ServerValidate != null && (!string.IsNullOrEmpty(value) || this.ServerValidateIfNullOrEmpty) ? this.ServerValidate(string.IsNullOrEmpty(value) ? null : value)
                : ValidationResults.Valid;
            return Task.FromResult(this.validation);
        }

        protected internal override void WriteInnerHtml(SlimHtmlTextWriter writer)
        {
            // Runs only for a preset that no option has taken yet, for example SelectedValue set
            // before the options were added. A select that accepts unlisted values first gains an
            // option for a nonempty unknown preset.
            if (this.presetValue != null && !this.Options.Any(o => o.Selected))
            {
                if (this.AcceptsUnlistedValues && this.presetValue != string.Empty && this.Options.All(o => o.Value != this.presetValue))
                    this.Items.Add(new Option(this.presetValue, this.presetValue));
                foreach (var o in this.Options)
                    o.Selected = o.Value == this.presetValue;
            }
            // GroupBy keeps the order of first appearance, so items sharing an OptGroup are
            // written together even when they are not adjacent in Items. The null group is written
            // without an optgroup wrapper.
            foreach (var group in this.Items.GroupBy(o => o.OptGroup))
            {
                if (group.Key != null)
                {
                    writer.WriteStartTag("optgroup");
                    writer.WriteAttribute("label", group.Key);
                }
                foreach (ISimpleControl o in group)
                    o.WriteHtml(writer);
                if (group.Key != null)
                    writer.WriteEndTag();
            }
            // Child controls, including Option children, come after the grouped items and outside
            // any optgroup.
            base.WriteInnerHtml(writer);
        }

        protected internal override void WriteHtml(SlimHtmlTextWriter writer)
        {
            base.WriteHtml(writer);
            // The message is a sibling span after the closing select tag.
            InputValidation.WriteMessage(writer, this.validation);
        }
    }

    public class Option : Element
    {
        public Option() : base("option") { }
        public Option(string text) : this(text, text) { }
        public Option(string text, string value) : base("option")
        {
            this.InnerText = text;
            this.Value = value;
        }
        public Option(string text, string value, bool selected) : this(text, value) => this.Selected = selected;

        public string Value
        {
            get => this.Attributes["value"];
            // Null is stored as an empty string, so the value attribute is never removed and the
            // getter does not return null once set.
            set => this.Attributes["value"] = value ?? string.Empty;
        }
        public bool Selected
        {
            // Selection is the presence of the attribute; setting false stores null, which removes
            // it from the collection.
            get => this.Attributes["selected"] != null;
            set => this.Attributes["selected"] = value ? "selected" : null;
        }
        /// <summary>
        /// Not written as an attribute; Select reads it to group items.
        /// </summary>
        public string OptGroup { get; set; }
    }

    /// <summary>The heading of a <see cref="Layout.TitledContainer"/>, with its action buttons beside it.</summary>
    public class TitledContainerHeading : Element
    {
        public TitledContainerHeading(string heading, params object[] secondaryContent) : base("div")
        {
            this.Classes.Add("titled-container-heading");
            // A string heading becomes an H2, with the secondary content following it.
            this.Controls.Add(new H2(heading), secondaryContent);
        }
        public TitledContainerHeading(object heading, params object[] secondaryContent) : base("div")
        {
            this.Classes.Add("titled-container-heading");
            // A control heading is added as it is; any other object is wrapped in an H2.
            this.Controls.Add(heading is ISimpleControl ? heading : new H2(heading), secondaryContent);
        }
    }

    /// <summary>Validates on postback with the given check; a failure is shown where it stands.</summary>
    public class SimpleServerValidator : Element, IValidatingControl
    {
        private readonly Func<Task<ValidationResults>> validate;
        private ValidationResults result;

        /// <summary>
        /// A synchronous check is wrapped in a completed task so that both constructors share one
        /// delegate.
        /// </summary>
        public SimpleServerValidator(Func<ValidationResults> validate) : base("div") => this.validate = () => Task.FromResult(validate());
        public SimpleServerValidator(Func<Task<ValidationResults>> validateAsync) : base("div") => this.validate = validateAsync;

        public bool Solid { get; set; }

        /// <summary>
        /// A null result counts as valid, and the result is kept for WriteHtml.
        /// </summary>
        async Task<ValidationResults> IValidatingControl.RunValidationAsync() => this.result = await this.validate().ConfigureAwait(false) ?? ValidationResults.Valid;

        protected internal override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // Nothing is written until validation has run and failed.
            if (this.result == null || this.result.IsValid)
                return;
            // A later write adds the class again, and Element.WriteHtml writes each distinct class
            // once.
            this.Classes.Add("ah-validation-message");
            if (this.Solid)
                this.Classes.Add("solid");
            // Replaces any children with the encoded message.
            this.InnerText = this.result.Message;
            base.WriteHtml(writer);
        }
    }

    internal static class InputValidation
    {
        internal static void WriteMessage(SlimHtmlTextWriter writer, ValidationResults result)
        {
            if (result == null || result.IsValid)
                return;
            writer.Write("<span class=\"ah-validation-message\">");
            // A failure without a message shows "Invalid value."; the message is written encoded.
            writer.WriteEncodedText(result.Message ?? "Invalid value.");
            writer.Write("</span>");
        }
    }
}
