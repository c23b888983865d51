using System;

namespace Privobex.Web.Controls.Layout
{
    /// <summary>
    /// Provides a box containing a heading and collection of child widgets.
    /// </summary>
    public sealed class TitledBox : SimpleHtml.Div
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TitledBox"/> class.
        /// </summary>
        /// <param name="heading">Heading text.</param>
        public TitledBox(string heading)
        {
            // Null is rejected here before TitledBoxHeading's own check, so the exception names
            // this constructor's parameter.
            if (heading == null) throw new ArgumentNullException(nameof(heading));

            this.Classes.Add("titled-box");

            // The heading is always the first child, so it renders ahead of any content.
            this.Heading = new TitledBoxHeading(heading);
            this.Controls.Add(this.Heading);
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="TitledBox"/> class.
        /// </summary>
        /// <param name="heading">Heading widget.</param>
        public TitledBox(object heading)
        {
            if (heading == null) throw new ArgumentNullException(nameof(heading));

            this.Classes.Add("titled-box");

            this.Heading = new TitledBoxHeading(heading);
            this.Controls.Add(this.Heading);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TitledBox"/> class.
        /// </summary>
        /// <param name="heading">Heading text.</param>
        /// <param name="content">Widgets to include in the content area.</param>
        public TitledBox(string heading, object content)
        {
            if (heading == null) throw new ArgumentNullException(nameof(heading));

            this.Classes.Add("titled-box");

            this.Heading = new TitledBoxHeading(heading);
            // The heading and the content are added in a single call, which keeps the heading
            // first.
            this.Controls.Add(this.Heading, content);
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="TitledBox"/> class.
        /// </summary>
        /// <param name="heading">Heading widget.</param>
        /// <param name="content">Widgets to include in the content area.</param>
        public TitledBox(object heading, object content)
        {
            if (heading == null) throw new ArgumentNullException(nameof(heading));

            this.Classes.Add("titled-box");

            this.Heading = new TitledBoxHeading(heading);
            this.Controls.Add(this.Heading, content);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TitledBox"/> class.
        /// </summary>
        /// <param name="heading">Heading text.</param>
        /// <param name="content">Widgets to include in the content area.</param>
        public TitledBox(string heading, params object[] content)
        {
            if (heading == null) throw new ArgumentNullException(nameof(heading));

            this.Classes.Add("titled-box");

            this.Heading = new TitledBoxHeading(heading);
            this.Controls.Add(this.Heading, content);
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="TitledBox"/> class.
        /// </summary>
        /// <param name="heading">Heading widget.</param>
        /// <param name="content">Widgets to include in the content area.</param>
        public TitledBox(object heading, params object[] content)
        {
            if (heading == null) throw new ArgumentNullException(nameof(heading));

            this.Classes.Add("titled-box");

            this.Heading = new TitledBoxHeading(heading);
            this.Controls.Add(this.Heading, content);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TitledBox"/> class.
        /// </summary>
        /// <param name="heading">Heading widget.</param>
        public TitledBox(TitledBoxHeading heading)
        {
            // A given heading is used as it is, so any HeadingLevel or Title already set on it is
            // kept.
            if (heading == null) throw new ArgumentNullException(nameof(heading));

            this.Classes.Add("titled-box");

            this.Heading = heading;
            this.Controls.Add(this.Heading);
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="TitledBox"/> class.
        /// </summary>
        /// <param name="heading">Heading widget.</param>
        /// <param name="content">Widgets to include in the content area.</param>
        public TitledBox(TitledBoxHeading heading, object content)
        {
            if (heading == null) throw new ArgumentNullException(nameof(heading));

            this.Classes.Add("titled-box");

            this.Heading = heading;
            this.Controls.Add(this.Heading, content);
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="TitledBox"/> class.
        /// </summary>
        /// <param name="heading">Heading widget.</param>
        /// <param name="content">Widgets to include in the content area.</param>
        public TitledBox(TitledBoxHeading heading, params object[] content)
        {
            // Here the null check happens during assignment, after the class is added; either way
            // the exception stops construction.
            this.Classes.Add("titled-box");

            this.Heading = heading ?? throw new ArgumentNullException(nameof(heading));
            this.Controls.Add(this.Heading, content);
        }

        /// <summary>
        /// Gets the heading.
        /// </summary>
        public TitledBoxHeading Heading { get; }
    }
}
