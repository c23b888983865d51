/*
 * Renders an editable textarea for code whose posted value comes back through ISimplePostControl.
 * The post key is kept as the textarea's "name" attribute. When the control is written, its
 * properties are turned into attributes, an inline style and inner text.
 */
using System.Globalization;
using System.Linq;

namespace Privobex.Web.Controls
{
    /// <summary>A text area for code (monospaced, tabs kept), whose text is posted back.</summary>
    public class SimpleCodeEditor : Element, ISimplePostControl
    {
        public SimpleCodeEditor() : base("textarea") => this.Classes.Add("code-editor");

        public string Text { get; set; }
        /// <summary>The language of the code (json, powershell…), for the browser's highlighting.</summary>
        public string Mode { get; set; }
        public bool ReadOnly { get; set; }
        public bool ShowLineNumbers { get; set; }
        public bool DarkMode { get; set; }
        public CssUnit? Height { get; set; }
        public CssUnit? Width { get; set; }

        /// <summary>
        /// Keeping the key in the name attribute makes the posted form field use the same key.
        /// </summary>
        string ISimplePostControl.Key
        {
            get => this.Attributes["name"];
            set => this.Attributes["name"] = value;
        }
        void ISimplePostControl.SetValues(string[] values)
        {
            // A read-only editor ignores posted values and keeps its server-side Text. An empty
            // value array sets Text to null.
            if (!this.ReadOnly)
                this.Text = values.FirstOrDefault();
        }

        protected internal override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible)
                return;
            // The attributes are reassigned on every write, so property changes made after an
            // earlier render take effect.
            this.Attributes["data-mode"] = this.Mode;
            this.Attributes["readonly"] = this.ReadOnly ? "readonly" : null;
            this.Attributes["spellcheck"] = "false";
            var style = "font-family:monospace;tab-size:4;";
            if (this.Height is { IsEmpty: false } h)
                style += "height:" + h + ";";
            // The width defaults to 100%. For example, a 300px height with no width gives
            // "font-family:monospace;tab-size:4;height:300px;width:100%;" if the CssUnit prints as
            // 300px.
            style += "width:" + (this.Width is { IsEmpty: false } w ? w.ToString() : "100%") + ";";
            if (this.DarkMode)
                style += "background:#1e1e1e;color:#ddd;";
            // Any Style set elsewhere is replaced here on every write.
            this.Style = style;
            // A null Text renders as an empty textarea.
            this.InnerText = this.Text ?? string.Empty;
            base.WriteHtml(writer);
        }
    }
}
