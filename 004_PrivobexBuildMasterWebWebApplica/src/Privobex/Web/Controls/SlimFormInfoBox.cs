/*
 * Wraps an InfoBox in a zero-margin div styled as a slim form field, so it can sit among form
 * fields. Category is stored in the data-category attribute.
 */
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls
{
    public sealed class SlimFormInfoBox : Div
    {
        public SlimFormInfoBox(InfoBoxType type, params object[] content)
        {
            this.Class = "slim-form-field";
            this.Style = "margin:0; padding:0";
            this.Controls.Add(new InfoBox(type, content));
        }

        public string Category
        {
            get { return this.Attributes["data-category"]; }
            set { this.Attributes["data-category"] = value; }
        }
    }
}
