/*
 * Text input for an HTML hex color that attaches a client-side color picker through a script
 * written right after the input element.
 */
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class ColorPicker : AhTextInput
    {
        public ColorPicker()
        {
            this.IsIdRequired = true;
            // Accepts # followed by three or six hex digits, e.g. #fff or #1a2b3c.
            this.Pattern = @"#([0-9A-Fa-f]{3}){1,2}";
            this.ValueValidationMessage = "Value is not a valid HTML hex color.";
        }

        public string Color
        {
            // Blank input reads back as null; other values are trimmed on both get and set.
            get => string.IsNullOrWhiteSpace(this.Value) ? null : this.Value.Trim();
            set => this.Value = value?.Trim();
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            base.WriteHtml(writer);

            writer.Write("<script type=\"text/javascript\">");
            writer.Write($"$('#{this.ID}').ColorPicker();");
            writer.Write("</script>");
        }

        protected override IEnumerable<ClientResource> GetClientResources()
        {
            yield return this.GetSideBySideJavaScriptResource();
        }
    }
}
