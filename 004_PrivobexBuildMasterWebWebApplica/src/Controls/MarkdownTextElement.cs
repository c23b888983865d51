/*
 * Renders Markdown in the browser. The server writes the raw text HTML-encoded inside a div. An
 * inline script right after the div replaces the div's content with the output of the marked
 * library, which GetClientResources adds to the page.
 */
using System.Collections.Generic;
using System.Web;
using Privobex.BuildMaster.Web.WebApplication.Resources;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    public sealed class MarkdownTextElement : SimplePageControl, IMandatoryClientIdPolicyContainer
    {
        public MarkdownTextElement(string content)
        {
            this.MarkdownText = content;
        }

        public string ID { get; set; }
        /// <summary>
        /// The script below looks the div up by this ID, so the ID must be set for the conversion
        /// to find it.
        /// </summary>
        public bool? IsIdRequired => true;
        public string MarkdownText { get; set; }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            writer.WriteStartTag("div");
            writer.WriteAttribute("id", this.ID ?? string.Empty);
            // The text is encoded here so the browser shows it as literal text; the script reads
            // it back unchanged through textContent.
            writer.WriteEncodedText(this.MarkdownText);
            writer.WriteEndTag();
            writer.WriteStartTag("script");
            // JavaScriptStringEncode with true wraps the ID in quotes, so it can be passed
            // directly to getElementById.
            writer.Write($"(function(el) {{ el.innerHTML = marked(el.textContent, {{ sanitize: true }}); }})(document.getElementById({HttpUtility.JavaScriptStringEncode(this.ID, true)}));");
            writer.WriteEndTag();
        }

        protected override IEnumerable<ClientResource> GetClientResources()
        {
            yield return WebResources.Marked.marked_js;
        }
    }
}
