/*
 * Shows a warning box that lists the page's failed validation results. When the page is valid, the
 * box hides itself.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls
{
    public sealed class SimpleValidationSummary : InfoBox
    {
        public SimpleValidationSummary()
        {
            this.BoxType = InfoBoxType.Warning;
        }

        protected override Task BeforeWriteHtmlAsync()
        {
            if (!this.Page.IsValid)
            {
                var errors = this.Page.ValidationResults.Where(v => !v.IsValid).ToList();
                // A single failure is shown as a paragraph, and two or more as a bulleted list.
                if (errors.Count == 1)
                    this.Controls.Add(new P(errors[0].Message));
                else
                    this.Controls.Add(new Ul(errors.Select(v => new Li(v.Message))));
            }
            else
            {
                // A valid page hides the whole box rather than rendering it empty.
                this.Visible = false;
            }

            return base.BeforeWriteHtmlAsync();
        }
    }
}
