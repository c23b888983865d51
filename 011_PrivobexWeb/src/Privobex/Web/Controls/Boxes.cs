/*
 * Renders styled status boxes and inline labels, labelled form fields, and content that client
 * script shows or hides by other inputs' values. Each styled element puts its type classes at the
 * front of its class list only while it writes itself, then takes them out, so the caller's class
 * list is the same afterwards. SlimFormField writes a label tied to its first input, then wraps
 * its controls and help text in a field div. Hideable holds directives; each one marks the control
 * it watches as needing an ID. On postback, Hideable reads those controls' posted values and can
 * turn off Required on the text inputs inside it.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// Each name, lowercased, becomes a CSS class of the box when it is written; for example,
    /// Warning gives "warning".
    /// </summary>
    public enum InfoBoxType
    {
        None,
        Information,
        Warning,
        Error,
        Success,
        Gray,
        Note,
        Notice,
        Question,
        Normal,
        Neutral,
        Important,
        Exception,
        Blue,
        Blocking,
        Blank,
        OK
    }

    /// <summary>A box of content styled by its type (information, warning, error…).</summary>
    public class InfoBox : Element
    {
        public InfoBox() : base("div") { }
        public InfoBox(InfoBoxType boxType) : base("div") => this.BoxType = boxType;
        public InfoBox(params object[] content) : base("div", content) { }
        public InfoBox(InfoBoxType boxType, params object[] content) : base("div", content) => this.BoxType = boxType;

        /// <summary>
        /// Constructors that take no type leave the box as Information.
        /// </summary>
        public InfoBoxType BoxType { get; set; } = InfoBoxType.Information;
        /// <summary>The box's content (the same as <see cref="SimplePageControl.Controls"/>).</summary>
        public SimpleControlCollection PrimaryContent => this.Controls;

        public static InfoBox None(params object[] content) => new(InfoBoxType.None, content);
        public static InfoBox Info(params object[] content) => new(InfoBoxType.Information, content);
        public static InfoBox Warning(params object[] content) => new(InfoBoxType.Warning, content);
        public static InfoBox Error(params object[] content) => new(InfoBoxType.Error, content);
        public static InfoBox Success(params object[] content) => new(InfoBoxType.Success, content);

        protected internal override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // The type classes go in at index 0 and are removed again after writing, so rendering
            // the box twice does not add them twice; for example, BoxType Warning writes the class
            // "info-box warning" before any classes the caller added.
            this.Classes.Insert(0, "info-box " + this.BoxType.ToString().ToLowerInvariant());
            base.WriteHtml(writer);
            this.Classes.RemoveAt(0);
        }
    }

    /// <summary>
    /// Each name, lowercased, becomes a CSS class of the block; for example, XError gives "xerror"
    /// and PlainText gives "plaintext".
    /// </summary>
    public enum InfoBlockType
    {
        None,
        Default,
        Information,
        Success,
        Warning,
        Error,
        Executing,
        Pending,
        Progress,
        Primary,
        Secondary,
        PlainText,
        Notice,
        Note,
        Inactive,
        Failed,
        Unknown,
        Paused,
        Normal,
        Muted,
        Gray,
        Disabled,
        Canceled,
        SolidSuccess,
        Yellow,
        XError,
        XVal,
        Working,
        InProgress,
        Wait,
        PleaseWait,
        Loading,
        Queued,
        Canceling,
        Inconclusive,
        OK,
        Good,
        Failure,
        Danger,
        SolidError,
        ValidationWarning,
        Neutral,
        Common,
        Comment,
        Code,
        Inline,
        Help,
        Binary,
        Plain1
    }

    /// <summary>A small inline label styled by its type (a status, a tag).</summary>
    public class InfoBlock : Element
    {
        public InfoBlock() : base("span") { }
        public InfoBlock(object content) : base("span", content) { }
        public InfoBlock(params object[] content) : base("span", content) { }
        public InfoBlock(InfoBlockType blockType, params object[] content) : base("span", content) => this.BlockType = blockType;

        /// <summary>
        /// With these defaults a new block writes the classes "info-block default solid".
        /// </summary>
        public InfoBlockType BlockType { get; set; } = InfoBlockType.Default;
        public bool Solid { get; set; } = true;

        public static InfoBlock Info(params object[] content) => new(InfoBlockType.Information, content);
        public static InfoBlock Success(params object[] content) => new(InfoBlockType.Success, content);
        public static InfoBlock Warning(params object[] content) => new(InfoBlockType.Warning, content);
        public static InfoBlock Error(params object[] content) => new(InfoBlockType.Error, content);
        public static InfoBlock Pending(params object[] content) => new(InfoBlockType.Pending, content);
        public static InfoBlock Executing(params object[] content) => new(InfoBlockType.Executing, content);
        public static InfoBlock Unknown(params object[] content) => new(InfoBlockType.Unknown, content);
        /// <summary>Drift (a server differing from its configuration), shown as a warning.</summary>
        public static InfoBlock Drifted(params object[] content) => new(InfoBlockType.Warning, content);

        protected internal override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // Solid adds " solid" after the type; for example, BlockType Error with Solid false
            // gives "info-block error". The class is removed after writing, as in InfoBox.
            this.Classes.Insert(0, "info-block " + this.BlockType.ToString().ToLowerInvariant() + (this.Solid ? " solid" : string.Empty));
            base.WriteHtml(writer);
            this.Classes.RemoveAt(0);
        }
    }

    /// <summary>A labelled form field: its label, its controls and help text.</summary>
    public class SlimFormField : Element
    {
        public SlimFormField() : base("div") { }
        public SlimFormField(object label, params object[] controls) : base("div", controls) => this.Label = label;

        /// <summary>The label: text, or a control.</summary>
        public object Label { get; set; }
        /// <summary>
        /// Written in its own help-text div after the controls, as HTML when it is a control and as
        /// encoded text otherwise.
        /// </summary>
        public object HelpText { get; set; }
        public string Category
        {
            get => this.Attributes["data-category"];
            set => this.Attributes["data-category"] = value;
        }

        protected internal override void WriteInnerHtml(SlimHtmlTextWriter writer)
        {
            // The label is written only when Label is set. A label that is a control is written as
            // HTML; any other label goes through ToString and is encoded.
            if (this.Label != null)
            {
                writer.WriteStartTag("label");
                // The label's for attribute names the first direct child that is an input, text
                // area or select of either kind. When there is no such child, the label gets no
                // for attribute.
                var input = this.Controls.OfType<Element>().FirstOrDefault(c => c is AhInputBase or AhTextArea or Select or SelectList);
                if (input != null)
                    writer.WriteAttribute("for", input.ID);
                if (this.Label is ISimpleControl labelControl)
                    labelControl.WriteHtml(writer);
                else
                    writer.WriteEncodedText(this.Label.ToString());
                writer.WriteEndTag();
            }
            // The controls and the help text share one field div, which comes after the label.
            writer.Write("<div class=\"field\">");
            base.WriteInnerHtml(writer);
            if (this.HelpText != null)
            {
                writer.Write("<div class=\"help-text\">");
                if (this.HelpText is ISimpleControl c)
                    c.WriteHtml(writer);
                else
                    writer.WriteEncodedText(this.HelpText.ToString());
                writer.Write("</div>");
            }
            writer.Write("</div>");
        }

        protected internal override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // The class is inserted first and removed after writing, so the field's own class list
            // stays as the caller set it.
            this.Classes.Insert(0, "slim-form-field");
            base.WriteHtml(writer);
            this.Classes.RemoveAt(0);
        }
    }

    /// <summary>
    /// Content shown or hidden in the browser as other inputs change (a select's value, a checkbox's state),
    /// by the directives added to it: <c>new Hideable(content) { Hideable.ShowIf(ddl, "x") }</c>.
    /// </summary>
    public class Hideable : Element, IEnumerable<Hideable.HideableDirective>
    {
        public Hideable(params object[] content) : base("div", content) { }

        /// <summary>
        /// Every directive names its control; constructing one marks that control as needing an ID.
        /// </summary>
        public static HideableDirective ShowIf(Element control, params object[] values) => new(control, true, values, null, false);
        public static HideableDirective HideIf(Element control, params object[] values) => new(control, false, values, null, false);
        public static HideableDirective ShowIfChecked(AhCheckboxInput control) => new(control, true, null, true, false);
        public static HideableDirective HideIfChecked(AhCheckboxInput control) => new(control, false, null, true, false);
        /// <summary>While the control has one of the values, the content's inputs need no value.</summary>
        public static HideableDirective NotRequiredIf(Element control, params object[] values) => new(control, true, values, null, true);

        /// <summary>
        /// Enumerating a Hideable yields its directives.
        /// </summary>
        IEnumerator<HideableDirective> IEnumerable<HideableDirective>.GetEnumerator() => this.Directives.GetEnumerator();

        /// <summary>
        /// Only on postback. If any NotRequired directive lists the value that was posted under its
        /// control's ID, every text input and text area inside is made optional before base
        /// initialization runs. NotRequired is tested first, so the checkbox directives, which have
        /// no values, are never searched.
        /// </summary>
        protected internal override System.Threading.Tasks.Task InitializeAsync()
        {
            if (this.Page != null && this.Page.IsPostBack)
            {
                var form = this.Page.Context.Request.Form;
                if (this.Directives.Any(d => d.NotRequired && d.Values.Contains(form[d.Control.ID])))
                    MakeOptional(this);
            }
            return base.InitializeAsync();
        }

        /// <summary>
        /// Walks the whole subtree depth-first. AhTextInput covers its subclasses too (password,
        /// date, time), so each of them loses Required as well.
        /// </summary>
        private static void MakeOptional(SimplePageControl control)
        {
            foreach (var c in control.Controls)
            {
                if (c is AhTextInput t)
                    t.Required = false;
                else if (c is AhTextArea a)
                    a.Required = false;
                if (c is SimplePageControl s)
                    MakeOptional(s);
            }
        }

        /// <summary>A condition on another input: show (or hide) while it has one of the values, or while it is checked.</summary>
        public sealed class HideableDirective
        {
            internal HideableDirective(Element control, bool show, object[] values, bool? @checked, bool notRequired)
            {
                this.Control = control ?? throw new System.ArgumentNullException(nameof(control));
                // The control must have an ID because the postback check reads the form by that
                // ID.
                control.IsIdRequired = true;
                this.Show = show;
                // Values are kept as text so they compare directly with posted form strings; for
                // example, ShowIf(ddl, 5) matches a posted "5". A null values array stays null.
                this.Values = values?.Select(v => v?.ToString()).ToArray();
                this.Checked = @checked;
                this.NotRequired = notRequired;
            }

            internal Element Control { get; }
            internal bool Show { get; }
            internal string[] Values { get; }
            internal bool? Checked { get; }
            internal bool NotRequired { get; }
        }
    }
}
