using System;

namespace Privobex.Web.Controls.Layout
{
    /// <summary>
    /// Heading control for <see cref="TitledBox"/>.
    /// </summary>
    public sealed class TitledBoxHeading : SimplePageControl
    {
        /// <summary>
        /// Gets or sets the level of the generated heading.
        /// </summary>
        public int HeadingLevel { get; set; } = 2;

        /// <summary>
        /// Initializes a new instance of the <see cref="TitledBoxHeading"/> class.
        /// </summary>
        /// <param name="heading">Heading text.</param>
        public TitledBoxHeading(string heading)
        {
            // The string overload keeps a plain string, which WriteHtml writes encoded.
            this.HeadingText = heading ?? throw new ArgumentNullException(nameof(heading));
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="TitledBoxHeading"/> class.
        /// </summary>
        /// <param name="heading">Heading widget.</param>
        public TitledBoxHeading(object heading)
        {
            this.HeadingText = heading ?? throw new ArgumentNullException(nameof(heading));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TitledBoxHeading"/> class.
        /// </summary>
        /// <param name="heading">Heading text.</param>
        /// <param name="content">Controls to include in the content area.</param>
        public TitledBoxHeading(string heading, object content)
            : base(content)
        {
            this.HeadingText = heading ?? throw new ArgumentNullException(nameof(heading));
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="TitledBoxHeading"/> class.
        /// </summary>
        /// <param name="heading">Heading text.</param>
        /// <param name="content">Controls to include in the content area.</param>
        public TitledBoxHeading(string heading, params object[] content)
            : base(content)
        {
            this.HeadingText = heading ?? throw new ArgumentNullException(nameof(heading));
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="TitledBoxHeading"/> class.
        /// </summary>
        /// <param name="heading">Heading widget.</param>
        /// <param name="content">Controls to include in the content area.</param>
        public TitledBoxHeading(object heading, params object[] content)
            : base(content)
        {
            this.HeadingText = heading ?? throw new ArgumentNullException(nameof(heading));
        }

        /// <summary>
        /// Gets the heading control.
        /// </summary>
        public object HeadingText { get; }

        /// <summary>
        /// Gets or sets the optional text to show when hovering over the heading.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Gets the heading tag to render.
        /// </summary>
        private string Tag => $"h{this.HeadingLevel}";

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // A hidden heading writes nothing at all, including its controls div.
            if (!this.Visible)
                return;

            // HeadingLevel is not range-checked; for example, 2 gives h2, and 7 would give h7.
            writer.WriteStartTag(this.Tag);

            // A title that is empty or only whitespace is left off instead of written as an empty
            // attribute.
            if (!string.IsNullOrWhiteSpace(this.Title))
                writer.WriteAttribute("title", this.Title);

            switch (this.HeadingText)
            {
                case string s:
                    writer.WriteEncodedText(s);
                    break;
                // Controls write their own markup inside the heading tag.
                case ISimpleControl control:
                    control.WriteHtml(writer);
                    break;
                default:
                    // Other objects are written as they are, without encoding.
                    writer.Write(this.HeadingText);
                    break;
            }

            writer.WriteEndTag();

            // The controls div is written only when there are child controls, placed after the
            // heading tag rather than inside it.
            if (this.Controls.Count > 0)
            {
                writer.WriteStartTag("div");
                writer.WriteAttribute("class", "controls");
                base.WriteHtml(writer);
                writer.WriteEndTag();
            }
        }
    }
}
