using System;
using System.Collections.Specialized;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// Renders a fancy check box input.
    /// </summary>
    public sealed class AhToggleButtonInput : AhInputBase, ISimplePostProcessor, ISimpleControl, IMandatoryClientIdPolicyContainer
    {
        /// <summary>
        /// Gets arbitrary attributes for the LABEL element.
        /// </summary>
        public AttributeCollection LabelAttributes { get; } = new AttributeCollection();

        /// <summary>
        /// Initializes a new instance of the <see cref="AhToggleButtonInput"/> class.
        /// </summary>
        public AhToggleButtonInput(string labelText)
            : base("checkbox")
        {
            // A blank label is rejected because the label is the clickable part of the toggle.
            if (string.IsNullOrWhiteSpace(labelText))
                throw new ArgumentNullException(nameof(labelText));

            this.LabelText = labelText;
            // The posted value for a checked box is "checked", which SetValue compares against.
            this.Attributes["value"] = "checked";
        }

        Boolean? IMandatoryClientIdPolicyContainer.IsIdRequired => true;

        /// <summary>
        /// Gets or sets a value indicating the checked state of the control.
        /// </summary>
        /// <remarks>
        /// Binds to attributes["checked"].
        /// </remarks>
        public bool Checked
        {
            // Unchecked is represented by removing the attribute (null), not by another value.
            get => this.Attributes["checked"] == "checked";
            set => this.Attributes["checked"] = value ? "checked" : null;
        }
        /// <summary>
        /// Gets or sets the label text.
        /// </summary>
        public string LabelText { get; set; }
        /// <summary>
        /// Gets or sets the description text.
        /// </summary>
        public string DescriptionText { get; set; }

        /// <summary>
        /// An unchecked checkbox posts nothing, so the state is cleared first. SetValue then sets
        /// it again only when the field was present in the post.
        /// </summary>
        void ISimplePostProcessor.ProcessPost(NameValueCollection form)
        {
            this.Checked = false;
        }
        protected override void SetValue(string value)
        {
            this.Checked = value == "checked";
        }
        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible)
                return;

            writer.WriteStartTag("div");
            writer.WriteAttribute("class", "ah-toggle-button");

            base.WriteHtml(writer);

            writer.WriteStartTag("label");
            writer.WriteAttributes(this.LabelAttributes);
            // The label targets the input by ID, which is why an ID is always required.
            writer.WriteAttribute("for", this.ID);

            // With a description, the label text becomes a heading above it; without one, it is
            // written as plain label text.
            if (!string.IsNullOrWhiteSpace(this.DescriptionText))
            {
                writer.WriteStartTag("h3");
                writer.WriteEncodedText(this.LabelText);
                writer.WriteEndTag();

                writer.WriteStartTag("span");
                writer.WriteAttribute("class", "description");
                writer.WriteEncodedText(this.DescriptionText);
                writer.WriteEndTag();
            }
            else
            {
                writer.WriteEncodedText(this.LabelText);
            }

            writer.WriteEndTag();

            writer.WriteEndTag();
        }
    }
}
