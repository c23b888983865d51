using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace Privobex.Documentation
{
    /// <summary>
    /// A short text made of plain parts (HTML-encoded) and <see cref="Hilite"/> parts; rendered as HTML or as plain text.
    /// </summary>
    public class RichDescription
    {
        private readonly List<object> contents;

        public RichDescription(params object[] contents) => this.contents = contents?.Where(c => c != null).ToList() ?? [];

        public string ToHtml()
        {
            var buffer = new StringBuilder();
            foreach (var part in this.contents)
                buffer.Append(part is Hilite hilite ? hilite.ToHtml() : part is RichDescription inner ? inner.ToHtml() : WebUtility.HtmlEncode(part.ToString()));
            return buffer.ToString();
        }

        public override string ToString() => string.Concat(this.contents);
    }

    /// <summary>
    /// A value stressed within a <see cref="RichDescription"/>.
    /// </summary>
    public sealed class Hilite
    {
        public Hilite(object content) => this.Content = content;

        public object Content { get; }

        public string ToHtml() => "<span class=\"hilite\">" + WebUtility.HtmlEncode(this.Content?.ToString() ?? string.Empty) + "</span>";

        public override string ToString() => this.Content?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// A short description with an optional longer one beside it.
    /// </summary>
    public sealed class ExtendedRichDescription
    {
        public ExtendedRichDescription(RichDescription shortDescription, RichDescription longDescription = null)
        {
            this.ShortDescription = shortDescription;
            this.LongDescription = longDescription;
        }

        public RichDescription ShortDescription { get; }
        public RichDescription LongDescription { get; }

        public override string ToString() => this.LongDescription == null ? this.ShortDescription?.ToString() : this.ShortDescription + " " + this.LongDescription;
    }
}
