using System;
using System.Collections.Specialized;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Handlers;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// Outputs an HTML container that can be updated via JavaScript.
    /// </summary>
    public class AjaxDelegateRenderer : ISimpleControl, IMandatoryClientIdPolicyContainer
    {
        /// <summary>
        /// URL of the delegate handler, fixed at construction.
        /// </summary>
        private string ajaxUrl;

        string IMandatoryClientIdPolicyContainer.ID { get; set; }
        /// <summary>
        /// The script targets the container by ID, so an ID is always required.
        /// </summary>
        Boolean? IMandatoryClientIdPolicyContainer.IsIdRequired => true;

        public string ElementName { get; set; } = "div";
        public bool ShowLoadingContentOnRefresh { get; set; } = true;
        public ISimpleControl LoadingContent { get; set; }
            = new InfoBlock("Loading...") { BlockType = InfoBlockType.Progress, Solid = false };

        /// <summary>
        /// Gets a collection of query string arguments that will be added to all AJAX content requests.
        /// </summary>
        public virtual NameValueCollection QueryStringArguments { get; } = new NameValueCollection();

        /// <summary>Initializes a new instance of the AjaxDelegateRenderer class.</summary>
        /// <param name="processRequestDelegate">The delegate called to process the AJAX request and write HTML to the output stream as the response.</param>
        public AjaxDelegateRenderer(Action<AhHttpContext> processRequestDelegate)
        {
            this.ajaxUrl = Ajax.GetUrl(processRequestDelegate);
        }
        /// <summary>Initializes a new instance of the AjaxDelegateRenderer class.</summary>
        /// <param name="processRequestAsyncDelegate">The delegate called to process the AJAX request and write HTML to the output stream as the response.</param>
        public AjaxDelegateRenderer(Func<AhHttpContext, Task> processRequestAsyncDelegate)
        {
            this.ajaxUrl = Ajax.GetUrl(processRequestAsyncDelegate);
        }

        /// <summary>
        /// Gets or sets a value indicating how often in milliseconds the content should be automatically refreshed, or zero to disable automatic refresh.
        /// </summary>
        public int RefreshInterval { get; set; }

        void ISimpleControl.WriteHtml(SlimHtmlTextWriter writer)
        {
            var queryString = new StringBuilder();
            if (this.QueryStringArguments?.Count > 0)
            {
                // The first key is prefixed with '?' and later ones with '&'. The handler URL is
                // assumed to have no query string of its own.
                char separator = '?';
                foreach (string key in this.QueryStringArguments.AllKeys)
                {
                    // For a key with several values, NameValueCollection joins them with commas
                    // into a single encoded value.
                    queryString.Append($"{separator}{HttpUtility.UrlEncode(key)}={HttpUtility.UrlEncode(this.QueryStringArguments[key])}");
                    separator = '&';
                }
            }

            var id = ((IMandatoryClientIdPolicyContainer)this).ID;
            writer.Write($"<{this.ElementName} id=\"{id}\">");
            this.LoadingContent?.WriteHtml(writer);
            writer.Write("</" + this.ElementName + ">");

            writer.Write(@"<script type=""text/javascript"">$(function(){");
            // h = original html
            writer.Write("var h = $('#{0}').html();", id);
            // fn = function responsible for refreshing content loop
            writer.Write("var fn = function(){");
            // loads contents and if should wait for refreshinterval before loading next
            writer.Write(@"$('#{0}')" + (this.ShowLoadingContentOnRefresh ? ".html(h)" : "") + @".load('{1}', [], {2});", id, this.ajaxUrl + queryString, this.RefreshInterval > 0 ? @"function(){ setTimeout(fn," + this.RefreshInterval.ToString() + @");}" : "null");
            writer.Write("}; fn();");
            writer.Write(@"});</script>");

        }
    }
}
