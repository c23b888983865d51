using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using Privobex.Web.Controls;

namespace Privobex.Web
{
    /// <summary>
    /// Writes HTML: a start tag stays open for attributes until content or its end tag is written.
    /// </summary>
    public sealed class SlimHtmlTextWriter : IDisposable
    {
        private static readonly HashSet<string> voidTags = new(StringComparer.OrdinalIgnoreCase) { "input", "img", "br", "hr", "meta", "link", "col", "source" };
        private readonly Stack<string> tags = new();
        private bool startTagOpen;

        private readonly bool ownsWriter;

        public SlimHtmlTextWriter(TextWriter writer) => this.InnerWriter = writer ?? throw new ArgumentNullException(nameof(writer));
        /// <summary>A writer that, when <paramref name="ownsWriter"/>, closes the inner writer when it is disposed. The output is never indented.</summary>
        public SlimHtmlTextWriter(TextWriter writer, int indentLevel, bool ownsWriter) : this(writer) => this.ownsWriter = ownsWriter;

        public void Dispose()
        {
            this.InnerWriter.Flush();
            if (this.ownsWriter)
                this.InnerWriter.Dispose();
        }

        public TextWriter InnerWriter { get; }

        /// <summary>The inner writer, with any open start tag closed first, for code that writes plain text (such as JSON) to a TextWriter.</summary>
        public static implicit operator TextWriter(SlimHtmlTextWriter writer)
        {
            writer.CloseStartTag();
            return writer.InnerWriter;
        }
        /// <summary>Kept for callers; the output is never indented.</summary>
        public bool DisableFormatting { get; set; }

        public void WriteStartTag(string tagName)
        {
            this.CloseStartTag();
            this.InnerWriter.Write('<');
            this.InnerWriter.Write(tagName);
            this.tags.Push(tagName);
            this.startTagOpen = true;
        }

        /// <summary>Writes the attribute on the open start tag; a null value writes nothing.</summary>
        public void WriteAttribute(string name, string value)
        {
            if (value == null)
                return;
            if (!this.startTagOpen)
                throw new InvalidOperationException("Attributes can only be written on an open start tag.");
            this.InnerWriter.Write(' ');
            this.InnerWriter.Write(name);
            this.InnerWriter.Write("=\"");
            this.InnerWriter.Write(WebUtility.HtmlEncode(value));
            this.InnerWriter.Write('"');
        }
        public void WriteAttribute(string name, object value) => this.WriteAttribute(name, value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture));

        public void WriteAttributes(AttributeCollection attributes)
        {
            if (attributes == null)
                return;
            foreach (var a in attributes)
                this.WriteAttribute(a.Key, a.Value);
        }

        public void WriteClassAttribute(params string[] classes)
        {
            var value = string.Join(" ", Array.FindAll(classes ?? [], c => !string.IsNullOrWhiteSpace(c)));
            if (value.Length > 0)
                this.WriteAttribute("class", value);
        }
        public void WriteClassAttribute(IEnumerable<string> classes) => this.WriteClassAttribute(new List<string>(classes ?? []).ToArray());

        public void WriteEndTag()
        {
            var tag = this.tags.Pop();
            if (this.startTagOpen && voidTags.Contains(tag))
            {
                this.InnerWriter.Write(" />");
                this.startTagOpen = false;
                return;
            }
            this.CloseStartTag();
            this.InnerWriter.Write("</");
            this.InnerWriter.Write(tag);
            this.InnerWriter.Write('>');
        }

        public void WriteEncodedText(string text)
        {
            this.CloseStartTag();
            this.InnerWriter.Write(WebUtility.HtmlEncode(text));
        }

        public void Write(string html)
        {
            this.CloseStartTag();
            this.InnerWriter.Write(html);
        }
        public void Write(char c)
        {
            this.CloseStartTag();
            this.InnerWriter.Write(c);
        }
        public void Write(object value) => this.Write(Convert.ToString(value, CultureInfo.CurrentCulture));
        public void Write(ReadOnlySpan<char> text) => this.Write(text.ToString());
        public void Write(string format, params object[] args) => this.Write(string.Format(format, args));
        public void WriteLine() => this.Write(Environment.NewLine);
        public void WriteLine(string html)
        {
            this.Write(html);
            this.InnerWriter.WriteLine();
        }

        private void CloseStartTag()
        {
            if (this.startTagOpen)
            {
                this.InnerWriter.Write('>');
                this.startTagOpen = false;
            }
        }
    }

    /// <summary>The outcome of validating a value: valid, or not with a message.</summary>
    public sealed class ValidationResults
    {
        public static readonly ValidationResults Valid = new(true);

        public ValidationResults(bool isValid) : this(isValid, null) { }
        public ValidationResults(bool isValid, string message)
        {
            this.IsValid = isValid;
            this.Message = message;
        }

        public bool IsValid { get; }
        public string Message { get; }

        public static implicit operator ValidationResults(bool isValid) => isValid ? Valid : new ValidationResults(false, "Invalid value.");
        public static explicit operator bool(ValidationResults results) => results.IsValid;
        public static bool operator !(ValidationResults results) => !results.IsValid;
        public override string ToString() => this.IsValid ? "Valid" : this.Message;
    }

    /// <summary>Input validation entry point that the page calls on postback.</summary>
    internal interface IValidatingControl
    {
        System.Threading.Tasks.Task<ValidationResults> RunValidationAsync();
    }

    public enum ValidationType
    {
        None,
        Number,
        Int,
        Integer,
        PositiveNumber,
        Digits,
        Letters
    }
}

namespace Privobex.Web.Controls
{
    /// <summary>A control whose client-side ID must be rendered (scripts find it by that ID).</summary>
    public interface IMandatoryClientIdPolicyContainer
    {
        string ID { get; set; }
        bool? IsIdRequired { get; }
    }

    /// <summary>A control that reads posted values: <see cref="Key"/> is the form field name.</summary>
    public interface ISimplePostControl
    {
        string Key { get; set; }
        void SetValues(string[] values);
    }

    /// <summary>A control that sees the whole posted form before posted values are set.</summary>
    public interface ISimplePostProcessor
    {
        void ProcessPost(System.Collections.Specialized.NameValueCollection form);
    }

    /// <summary>A control that handles a client event (a pressed button) posted back to it.</summary>
    public interface ISimpleEventProcessor
    {
        System.Threading.Tasks.Task ProcessEventAsync(string eventName, string eventArgument);
    }
}
