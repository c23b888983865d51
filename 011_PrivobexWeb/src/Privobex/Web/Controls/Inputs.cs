/*
 * Form inputs that take back their posted values on postback, validate themselves and write their
 * validation message after their own tag. Posted values arrive through
 * ISimplePostControl.SetValues under the name attribute. The check box and the file upload also
 * implement ISimplePostProcessor.ProcessPost, the check box to clear itself and the upload to read
 * the posted file. RunValidationAsync stores its result, and the next WriteHtml uses it to add the
 * invalid class and write the message. While writing, text inputs and Select2 boxes register AJAX
 * handlers that answer the browser's lookups. Tag boxes keep a selection list in step with their
 * Select2 options.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;

namespace Privobex.Web.Controls
{
    /// <summary>A CSS length: a number is pixels.</summary>
    public readonly struct CssUnit
    {
        /// <summary>
        /// A default struct leaves text null, which is what IsEmpty checks.
        /// </summary>
        private readonly string text;
        private CssUnit(double value, string unit)
        {
            this.Value = value;
            // The number is formatted with the invariant culture, so the CSS is the same in every
            // culture; for example, Percentage(50) gives "50%".
            this.text = value.ToString(CultureInfo.InvariantCulture) + unit;
        }
        public static CssUnit Pixels(int value) => new(value, "px");
        public static CssUnit Percentage(int value) => new(value, "%");
        /// <summary>The number, without its unit.</summary>
        public double Value { get; }
        /// <summary>
        /// A plain int converts to pixels; for example, Width = 300 writes "300px".
        /// </summary>
        public static implicit operator CssUnit(int pixels) => Pixels(pixels);
        public bool IsEmpty => this.text == null;
        public override string ToString() => this.text;
    }

    /// <summary>
    /// An &lt;input&gt; whose posted value (under its ID) is read back on postback and that validates itself.
    /// </summary>
    public abstract class AhInputBase : Element, ISimplePostControl, IValidatingControl
    {
        protected AhInputBase(string inputType) : base("input") => this.Attributes["type"] = inputType;

        /// <summary>
        /// Holds the result of the last RunValidationAsync; it stays null until validation has run.
        /// </summary>
        internal ValidationResults LastValidation { get; private set; }

        public bool Disabled
        {
            // Disabled depends only on whether the attribute is present; setting false stores
            // null.
            get => this.Attributes["disabled"] != null;
            set => this.Attributes["disabled"] = value ? "disabled" : null;
        }

        public string Key
        {
            get => this.Attributes["name"];
            set => this.Attributes["name"] = value;
        }
        /// <summary>
        /// Only the first posted value is used. When nothing was posted, the value set is null.
        /// </summary>
        void ISimplePostControl.SetValues(string[] values) => this.SetValue(values.FirstOrDefault());

        protected virtual void SetValue(string value) => this.Attributes["value"] = value;

        protected virtual Task<ValidationResults> ValidateAsync() => Task.FromResult(ValidationResults.Valid);

        /// <summary>
        /// A validator that returns null counts as valid, so LastValidation is never null once
        /// validation has run.
        /// </summary>
        async Task<ValidationResults> IValidatingControl.RunValidationAsync() => this.LastValidation = await this.ValidateAsync().ConfigureAwait(false) ?? ValidationResults.Valid;

        protected internal override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible)
                return;
            // Only a failed validation adds the class; an input that has not been validated
            // renders plainly.
            if (this.LastValidation?.IsValid == false)
                this.Classes.Add("invalid");
            base.WriteHtml(writer);
            InputValidation.WriteMessage(writer, this.LastValidation);
        }
    }

    public class AhTextInput : AhInputBase
    {
        public AhTextInput() : base("text") { }
        protected AhTextInput(string inputType) : base(inputType) { }

        public string Value
        {
            get => this.Attributes["value"];
            set => this.Attributes["value"] = value;
        }
        public string Placeholder
        {
            get => this.Attributes["placeholder"];
            set => this.Attributes["placeholder"] = value;
        }
        public bool ReadOnly
        {
            get => this.Attributes["readonly"] != null;
            set => this.Attributes["readonly"] = value ? "readonly" : null;
        }
        public bool Required { get; set; }
        public int? MaxLength { get; set; }
        public string Pattern { get; set; }
        public ValidationType Type { get; set; }
        public string ValueValidationMessage { get; set; }
        public bool AllowBrowserAutoComplete { get; set; } = true;
        public CssUnit Width { get; set; }
        public IEnumerable<string> AutoCompleteValues { get; set; }
        /// <summary>Suggestions for what has been typed, asked for by the browser as the user types.</summary>
        public Func<string, AhHttpContext, IAsyncEnumerable<string>> GetAutoCompleteValues { get; set; }
        public Func<string, ValidationResults> ServerValidate { get; set; }
        public Func<string, Task<ValidationResults>> ServerValidateAsync { get; set; }
        /// <summary>Runs <see cref="ServerValidate"/> for an empty value too (it gets the empty string).</summary>
        public bool ServerValidateIfNullOrEmpty { get; set; }

        protected override async Task<ValidationResults> ValidateAsync()
        {
            // An empty string counts as no value, so "" and null behave the same way below.
            var value = string.IsNullOrEmpty(this.Value) ? null : this.Value;
            if (value == null)
            {
                // An empty required box returns here, so the server validators never see it.
                if (this.Required)
                    return new ValidationResults(false, "Required");
            }
            else
            {
                if (this.MaxLength is int max && value.Length > max)
                    return new ValidationResults(false, $"Must be {max} characters or fewer");
                // The pattern is wrapped as ^(?:…)$, so the whole value must match, as the
                // browser's pattern attribute requires; for example, "\d{3}" rejects "1234".
                if (!MatchesType(value, this.Type) || (this.Pattern != null && !Regex.IsMatch(value, "^(?:" + this.Pattern + ")$")))
                    return new ValidationResults(false, this.ValueValidationMessage ?? "Invalid value");
            }
            // The server validators run for any non-empty value, and for an empty one only when
            // ServerValidateIfNullOrEmpty is set, in which case they get "". The synchronous
            // validator runs first, and the first failure is returned.
            if (value != null || this.ServerValidateIfNullOrEmpty)
            {
                if (this.ServerValidate != null && this.ServerValidate(value ?? string.Empty) is { IsValid: false } r)
                    return r;
                if (this.ServerValidateAsync != null && await this.ServerValidateAsync(value ?? string.Empty).ConfigureAwait(false) is { IsValid: false } ra)
                    return ra;
            }
            return ValidationResults.Valid;
        }

        /// <summary>
        /// The numeric types parse with the current culture. PositiveNumber rejects "0" and "-3".
        /// Int and Integer reject anything outside int's range, such as "3000000000". Types not
        /// listed here accept every value.
        /// </summary>
        private static bool MatchesType(string value, ValidationType type) => type switch
        {
            ValidationType.Number => decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out _),
            ValidationType.PositiveNumber => decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out var d) && d > 0,
            ValidationType.Int or ValidationType.Integer => int.TryParse(value, NumberStyles.Integer, CultureInfo.CurrentCulture, out _),
            ValidationType.Digits => value.All(char.IsDigit),
            ValidationType.Letters => value.All(char.IsLetter),
            _ => true
        };

        protected internal override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible)
                return;
            // The server-side limits are repeated as HTML attributes so the browser can check them
            // before posting.
            if (this.Required)
                this.Attributes["required"] = "required";
            if (this.MaxLength != null)
                this.Attributes["maxlength"] = this.MaxLength.Value.ToString(CultureInfo.InvariantCulture);
            if (this.Pattern != null)
                this.Attributes["pattern"] = this.Pattern;
            if (!this.AllowBrowserAutoComplete)
                this.Attributes["autocomplete"] = "off";
            // The width is put in front of the existing style.
            if (!this.Width.IsEmpty)
                this.Style = "width:" + this.Width + ";" + this.Style;

            string listId = null;
            if (this.AutoCompleteValues != null || this.GetAutoCompleteValues != null)
            {
                // The datalist ID is derived from the input's ID, which ties the list to the input
                // through the list attribute.
                listId = this.ID + "_list";
                this.Attributes["list"] = listId;
                if (this.GetAutoCompleteValues != null)
                {
                    var get = this.GetAutoCompleteValues;
                    // Registers an AJAX handler that reads the typed text from the "term" query
                    // value, collects every suggestion and answers with them as a JSON array of
                    // strings. Its URL is placed on the input for the browser to call.
                    this.Attributes["data-ah-autocomplete"] = Ajax.GetUrl(new Func<AhHttpContext, Task>(async ctx =>
                    {
                        var values = new List<string>();
                        await foreach (var v in get(ctx.Request.QueryString["term"], ctx))
                            values.Add(v);
                        ctx.Response.ContentType = "application/json";
                        ctx.Response.Write(Newtonsoft.Json.JsonConvert.SerializeObject(values));
                    }));
                }
            }
            base.WriteHtml(writer);
            if (listId != null)
            {
                writer.WriteStartTag("datalist");
                writer.WriteAttribute("id", listId);
                // Only the static AutoCompleteValues become options. When only the lookup delegate
                // is set, the datalist is written empty.
                foreach (var v in this.AutoCompleteValues ?? [])
                {
                    writer.WriteStartTag("option");
                    writer.WriteAttribute("value", v);
                    writer.WriteEndTag();
                }
                writer.WriteEndTag();
            }
        }
    }

    /// <summary>A value that the page keeps in the form (often set by client script) and reads back on postback.</summary>
    public class AhHiddenInput : AhInputBase
    {
        public AhHiddenInput() : base("hidden") { }
        public AhHiddenInput(string value) : this() => this.Value = value;

        public string Value
        {
            get => this.Attributes["value"];
            set => this.Attributes["value"] = value;
        }
    }

    public class AhPasswordInput : AhTextInput
    {
        /// <summary>
        /// Browser autocomplete is turned off for passwords.
        /// </summary>
        public AhPasswordInput() : base("password") => this.AllowBrowserAutoComplete = false;

        /// <summary>The password typed, or the one the page gave it when none was (it is never written back into the page).</summary>
        public System.Security.SecureString Password
        {
            get
            {
                // The text value is copied into a new, read-only SecureString on every read.
                var s = new System.Security.SecureString();
                foreach (var c in this.Value ?? string.Empty)
                    s.AppendChar(c);
                s.MakeReadOnly();
                return s;
            }
            // NetworkCredential is used to turn the SecureString back into plain text, which is
            // what the box stores as its value.
            set => this.Value = value == null ? null : new System.Net.NetworkCredential(string.Empty, value).Password;
        }
        /// <summary>The password typed, as text.</summary>
        public string PasswordValue
        {
            get => this.Value;
            set => this.Value = value;
        }

        // Left empty (it is never written into the page), the box keeps the password the page gave it; a typed one replaces it.
        protected override void SetValue(string value)
        {
            // An empty post replaces the value only when the box had no value.
            if (!string.IsNullOrEmpty(value) || string.IsNullOrEmpty(this.Value))
                base.SetValue(value);
        }

        protected internal override void WriteHtml(SlimHtmlTextWriter writer)
        {
            var value = this.Value;
            // The value is cleared just for the write and then put back, so the password stays on
            // the server side but never appears in the HTML.
            this.Value = null;
            base.WriteHtml(writer);
            this.Value = value;
        }
    }

    public class AhDateInput : AhTextInput
    {
        public AhDateInput() : base("date") { }

        public new DateOnly? Value
        {
            // yyyy-MM-dd is the format a date input posts. Any other text reads as null.
            get => DateOnly.TryParseExact(base.Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
            set => base.Value = value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A time of day (the browser's time input).</summary>
    public class TimePicker : AhTextInput
    {
        public TimePicker() : base("time") { }

        public TimeOnly? Time
        {
            get => TimeOnly.TryParse(this.Value, CultureInfo.InvariantCulture, out var t) ? t : null;
            // Written as hours and minutes only, so seconds are dropped.
            set => this.Value = value?.ToString("HH:mm", CultureInfo.InvariantCulture);
        }
        public TimeSpan? TimeFromMidnight
        {
            get => this.Time?.ToTimeSpan();
            // TimeOnly.FromTimeSpan throws for negative spans and spans of a day or more. For
            // example, 9.5 hours becomes 09:30.
            set => this.Time = value == null ? null : TimeOnly.FromTimeSpan(value.Value);
        }
    }

    public class AhCheckboxInput : AhInputBase, ISimplePostProcessor
    {
        /// <summary>
        /// The value "checked" is what the browser posts for a ticked box, and SetValue compares
        /// against that same text.
        /// </summary>
        public AhCheckboxInput() : base("checkbox") => this.Attributes["value"] = "checked";
        public AhCheckboxInput(string labelText) : this() => this.LabelText = labelText;

        public AttributeCollection LabelAttributes { get; } = new();
        public string LabelText { get; set; }
        public bool Checked
        {
            get => this.Attributes["checked"] != null;
            set => this.Attributes["checked"] = value ? "checked" : null;
        }

        /// <summary>An unchecked box posts nothing, so it is unchecked first and checked again only when posted.</summary>
        void ISimplePostProcessor.ProcessPost(NameValueCollection form) => this.Checked = false;
        /// <summary>
        /// Any posted value other than "checked" leaves the box unchecked.
        /// </summary>
        protected override void SetValue(string value) => this.Checked = value == "checked";

        protected internal override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible)
                return;
            base.WriteHtml(writer);
            // The label comes after the box and is tied to it through the box's ID.
            if (this.LabelText != null)
            {
                writer.WriteStartTag("label");
                writer.WriteAttributes(this.LabelAttributes);
                writer.WriteAttribute("for", this.ID);
                writer.WriteEncodedText(this.LabelText);
                writer.WriteEndTag();
            }
        }
    }

    public class AhTextArea : Element, ISimplePostControl, IValidatingControl
    {
        /// <summary>
        /// The result of the last RunValidationAsync, read by WriteHtml; it is null until then.
        /// </summary>
        private ValidationResults validation;

        public AhTextArea() : base("textarea") { }

        /// <summary>
        /// The value is kept as a property instead of an attribute because a textarea's value is
        /// its inner text. It is copied there at write time.
        /// </summary>
        public string Value { get; set; }
        public int? Rows { get; set; }
        public int? MaxLength { get; set; }
        public bool Required { get; set; }
        public CssUnit Width { get; set; }
        public string Placeholder
        {
            get => this.Attributes["placeholder"];
            set => this.Attributes["placeholder"] = value;
        }
        public bool ReadOnly
        {
            get => this.Attributes["readonly"] != null;
            set => this.Attributes["readonly"] = value ? "readonly" : null;
        }
        public Func<string, ValidationResults> ServerValidate { get; set; }

        string ISimplePostControl.Key
        {
            get => this.Attributes["name"];
            set => this.Attributes["name"] = value;
        }
        void ISimplePostControl.SetValues(string[] values) => this.Value = values.FirstOrDefault();

        Task<ValidationResults> IValidatingControl.RunValidationAsync()
        {
            var value = string.IsNullOrEmpty(this.Value) ? null : this.Value;
            // The checks run in order: required, then the length limit, then the server validator.
            // The last two apply only to a non-empty value; an empty box that is not required is
            // valid.
            this.validation = value == null && this.Required ? new ValidationResults(false, "Required")
                : value != null && this.MaxLength is int max && value.Length > max ? new ValidationResults(false, $"Must be {max} characters or fewer")
                : value != null && this.ServerValidate != null ? this.ServerValidate(value)
                : ValidationResults.Valid;
            return Task.FromResult(this.validation);
        }

        protected internal override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible)
                return;
            // Setting null when an option is unset clears any attribute an earlier write left
            // behind.
            this.Attributes["rows"] = this.Rows?.ToString(CultureInfo.InvariantCulture);
            this.Attributes["maxlength"] = this.MaxLength?.ToString(CultureInfo.InvariantCulture);
            this.Attributes["required"] = this.Required ? "required" : null;
            if (!this.Width.IsEmpty)
                this.Style = "width:" + this.Width + ";" + this.Style;
            this.InnerText = this.Value ?? string.Empty;
            base.WriteHtml(writer);
            InputValidation.WriteMessage(writer, this.validation);
        }
    }

    /// <summary>A file input; the uploaded file is read from the posted form.</summary>
    public class AhFileUpload : Element, ISimplePostProcessor
    {
        public AhFileUpload() : base("input")
        {
            this.Attributes["type"] = "file";
            // The ID is required because the uploaded file is looked up by it.
            this.IsIdRequired = true;
        }

        public Microsoft.AspNetCore.Http.IFormFile UploadedFile { get; private set; }
        public string FileName => this.UploadedFile?.FileName;

        /// <summary>
        /// UploadedFile stays null when there is no page, context or file collection.
        /// </summary>
        void ISimplePostProcessor.ProcessPost(NameValueCollection form) => this.UploadedFile = this.Page?.Context?.Request.Files?.GetFile(this.ID);

        protected internal override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // The name must equal the ID, because that is the key GetFile reads from the posted
            // files.
            this.Attributes["name"] = this.ID;
            base.WriteHtml(writer);
        }
    }

    public class SelectListItem : Element
    {
        public SelectListItem() : base("option") { }
        public SelectListItem(string text, string value) : this(text, value, false) { }
        public SelectListItem(string text) : this(text, text, false) { }
        public SelectListItem(string text, string value, bool selected, string optionGroup = null) : base("option")
        {
            this.Text = text;
            this.Value = value;
            this.Selected = selected;
            this.OptionGroup = optionGroup;
        }

        public string OptionGroup { get; set; }

        public string Text { get => this.InnerText; set => this.InnerText = value; }
        /// <summary>
        /// A null value is stored as "", so the option always has a value attribute.
        /// </summary>
        public string Value { get => this.Attributes["value"]; set => this.Attributes["value"] = value ?? string.Empty; }
        public bool Selected { get => this.Attributes["selected"] != null; set => this.Attributes["selected"] = value ? "selected" : null; }
    }

    /// <summary>A drop-down list of <see cref="SelectListItem"/>s.</summary>
    public class SelectList : Element, ISimplePostControl, IValidatingControl, ISimpleEventProcessor
    {
        private ValidationResults validation;

        /// <summary>Choosing another item posts the page back (without validating it) and runs <see cref="SelectedValueChangedAsync"/>.</summary>
        public bool AutoPostBack { get; set; }
        public Func<Task> SelectedValueChangedAsync { get; set; }

        Task ISimpleEventProcessor.ProcessEventAsync(string eventName, string eventArgument) => this.SelectedValueChangedAsync?.Invoke() ?? Task.CompletedTask;

        public SelectList() : base("select") { }
        public SelectList(params SelectListItem[] items) : this((IEnumerable<SelectListItem>)items) { }
        /// <summary>
        /// A null sequence adds no items.
        /// </summary>
        public SelectList(IEnumerable<SelectListItem> items) : base("select") => this.Items.AddRange(items ?? []);

        public List<SelectListItem> Items { get; } = [];
        public bool Required { get; set; }
        public Func<string, ValidationResults> ServerValidate { get; set; }

        public string SelectedValue
        {
            // With nothing selected, the first item is reported, matching what a browser shows and
            // posts by default; the result is null only when there are no items.
            get => (this.Items.FirstOrDefault(i => i.Selected) ?? this.Items.FirstOrDefault())?.Value;
            set
            {
                // Every item is reselected. A value that matches no item unselects them all, so
                // the getter then falls back to the first item.
                foreach (var i in this.Items)
                    i.Selected = i.Value == value;
            }
        }

        public string Key
        {
            get => this.Attributes["name"];
            set => this.Attributes["name"] = value;
        }
        void ISimplePostControl.SetValues(string[] values) => this.SelectedValue = values.FirstOrDefault();

        Task<ValidationResults> IValidatingControl.RunValidationAsync()
        {
            var value = this.SelectedValue;
            // The selected value falls back to the first item, so Required fails only when there
            // are no items or the chosen value is "". ServerValidate gets the value even when it
            // is empty.
            this.validation = this.Required && string.IsNullOrEmpty(value) ? new ValidationResults(false, "Required")
                : this.ServerValidate != null ? this.ServerValidate(value) : ValidationResults.Valid;
            return Task.FromResult(this.validation);
        }

        protected internal override void WriteInnerHtml(SlimHtmlTextWriter writer)
        {
            // GroupBy keeps the order in which groups first appear. Items without a group are
            // written directly, with no optgroup around them.
            foreach (var group in this.Items.GroupBy(i => i.OptionGroup))
            {
                if (group.Key != null)
                {
                    writer.WriteStartTag("optgroup");
                    writer.WriteAttribute("label", group.Key);
                }
                foreach (ISimpleControl i in group)
                    i.WriteHtml(writer);
                if (group.Key != null)
                    writer.WriteEndTag();
            }
            base.WriteInnerHtml(writer);
        }

        protected internal override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // The select posts back on change without running validation.
            if (this.AutoPostBack)
                this.Attributes["onchange"] = "AhValidation.TriggerBlockedPostBack(this, false, 'change');";
            base.WriteHtml(writer);
            InputValidation.WriteMessage(writer, this.validation);
        }
    }

    /// <summary>A select enhanced by the Select2 library: search, several values, values typed in.</summary>
    public class Select2 : Select, IMandatoryClientIdPolicyContainer
    {
        public Select2() { }
        public Select2(params object[] options) : base(options) { }

        bool? IMandatoryClientIdPolicyContainer.IsIdRequired => true;

        public bool AllowMultiple { get; set; }
        public bool AllowOptionCreation { get; set; }
        /// <summary>
        /// Created options and options found by lookup can post values that are not in the list, so
        /// those values must be accepted.
        /// </summary>
        internal override bool AcceptsUnlistedValues => this.AllowOptionCreation || this.GetOptionsAsync != null;
        public string PlaceHolder { get; set; }
        /// <summary>Options looked up as the user types (the search text and the request are given), instead of the listed items.</summary>
        public Func<string, AhHttpContext, IAsyncEnumerable<Option>> GetOptionsAsync { get; set; }

        public IEnumerable<string> SelectedValues
        {
            get => this.Options.Where(o => o.Selected).Select(o => o.Value);
            set
            {
                var values = (value ?? []).ToList();
                // A value that no option has gets a new option first, so that it can be selected.
                // For example, options [a,b] set to [b,c] add c, and b and c end up selected.
                foreach (var v in values.Where(v => this.Options.All(o => o.Value != v)))
                    this.Items.Add(new Option(v, v));
                foreach (var o in this.Options)
                    o.Selected = values.Contains(o.Value);
            }
        }

        protected internal override IEnumerable<ClientResource> GetClientResources() => [PrivobexLibCR.select2];

        protected internal override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible)
                return;
            // The script below finds the select by its ID, so an ID is forced here.
            this.IsIdRequired = true;
            this.Attributes["multiple"] = this.AllowMultiple ? "multiple" : null;
            base.WriteHtml(writer);

            var options = new Dictionary<string, object> { ["tags"] = this.AllowOptionCreation, ["width"] = "100%" };
            if (this.PlaceHolder != null)
                options["placeholder"] = this.PlaceHolder;
            string ajax = string.Empty;
            if (this.GetOptionsAsync != null)
            {
                var get = this.GetOptionsAsync;
                // Registers an AJAX handler that takes the search text from "term" and answers in
                // the {results:[{id,text}]} shape that Select2 reads.
                var url = Ajax.GetUrl(new Func<AhHttpContext, Task>(async ctx =>
                {
                    var found = await get(ctx.Request.QueryString["term"], ctx).ToListAsync(ctx.CancellationToken).ConfigureAwait(false);
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.Write(Newtonsoft.Json.JsonConvert.SerializeObject(new { results = found.Select(o => new { id = o.Value, text = o.InnerText }) }));
                }));
                // The leading comma is trimmed below, so this turns into {ajax:{…}} inside the
                // extend call. With no lookup the extension object is written as {}.
                ajax = ",ajax:{url:" + Newtonsoft.Json.JsonConvert.SerializeObject(url) + ",dataType:'json'}";
            }
            // The setup script runs once the document is ready and merges the fixed options with
            // the AJAX settings.
            writer.Write($"<script type=\"text/javascript\">$(function(){{$('#{this.ID}').select2($.extend({Newtonsoft.Json.JsonConvert.SerializeObject(options)},{{{ajax.TrimStart(',')}}}));}});</script>");
        }
    }

    /// <summary>Tags chosen from a list (or typed, when allowed), posted as several values.</summary>
    public class TagTextBox : Select2
    {
        public TagTextBox()
        {
            this.AllowMultiple = true;
        }
        /// <summary>
        /// The tags are set before the selection, so selected tags that are already in the list are
        /// reused. Any selected tag not in the list is added as an option.
        /// </summary>
        public TagTextBox(IEnumerable<string> tags, IEnumerable<string> selectedTags = null) : this()
        {
            this.Tags = tags;
            if (selectedTags != null)
                this.SelectedValues = selectedTags;
        }

        public bool AllowTagCreation
        {
            get => this.AllowOptionCreation;
            set => this.AllowOptionCreation = value;
        }
        public string Placeholder
        {
            get => this.PlaceHolder;
            set => this.PlaceHolder = value;
        }
        public IEnumerable<string> Tags
        {
            get => this.Items.Select(o => o.Value);
            set
            {
                // The current selection is saved before the items are rebuilt and applied again
                // afterwards. Duplicate tags are dropped, and selected tags missing from the new
                // list come back as options.
                var selected = this.SelectedValues.ToList();
                this.Items.Clear();
                this.Items.AddRange((value ?? []).Distinct().Select(t => new Option(t, t)));
                this.SelectedValues = selected;
            }
        }
        /// <summary>The chosen tags; adding or removing one here selects or unselects it in the box.</summary>
        public TagList SelectedTags => new(this);

        public sealed class TagList : System.Collections.ObjectModel.Collection<string>
        {
            private readonly TagTextBox owner;

            internal TagList(TagTextBox owner) : base(owner.SelectedValues.ToList()) => this.owner = owner;

            /// <summary>
            /// The tags go straight into the inner list without the per-item hooks, and the owner
            /// is updated once at the end.
            /// </summary>
            public void AddRange(IEnumerable<string> tags)
            {
                foreach (var tag in tags)
                    this.Items.Add(tag);
                this.owner.SelectedValues = this.Items;
            }

            protected override void InsertItem(int index, string item)
            {
                base.InsertItem(index, item);
                // Every change writes the whole list back as SelectedValues, which also adds
                // options for new tags.
                this.owner.SelectedValues = this.Items;
            }
            protected override void SetItem(int index, string item)
            {
                base.SetItem(index, item);
                this.owner.SelectedValues = this.Items;
            }
            protected override void RemoveItem(int index)
            {
                base.RemoveItem(index);
                this.owner.SelectedValues = this.Items;
            }
            protected override void ClearItems()
            {
                base.ClearItems();
                this.owner.SelectedValues = this.Items;
            }
        }
    }

    public class TagTextBox2 : TagTextBox
    {
        public TagTextBox2() { }
        public TagTextBox2(IEnumerable<string> tags, IEnumerable<string> selectedTags = null) : base(tags, selectedTags) { }
    }
}
