using System;
using System.Threading.Tasks;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// Outputs an HTML container that can be updated via JavaScript.
    /// </summary>
    public sealed class AjaxContentRenderer : Element
    {
        /// <summary>
        /// Shown in place of the real content on a full page render, until the client fetches it.
        /// </summary>
        public ISimpleControl LoadingContent { get; set; }
            = new InfoBlock("Loading...") { BlockType = InfoBlockType.Progress, Solid = false };

        /// <summary>
        /// Initializes a new instance of the <see cref="AjaxContentRenderer"/> class.
        /// </summary>
        public AjaxContentRenderer()
            : base("div")
        {
            // The client script finds this element by ID, so an ID must always be rendered.
            this.IsIdRequired = true;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="AjaxContentRenderer"/> class.
        /// </summary>
        /// <param name="content">The content.</param>
        public AjaxContentRenderer(object content)
            : base("div", content)
        {
            this.IsIdRequired = true;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="AjaxContentRenderer"/> class.
        /// </summary>
        /// <param name="content">The content.</param>
        public AjaxContentRenderer(params object[] content)
            : base("div", content)
        {
            this.IsIdRequired = true;
        }

        /// <summary>
        /// Gets or sets a value indicating how often in milliseconds the content should be automatically refreshed, or zero to disable automatic refresh.
        /// </summary>
        public int RefreshInterval
        {
            // A missing or unparsable attribute reads as 0, meaning no refresh.
            get => AH.ParseInt(this.Attributes["data-ahrefresh-interval"]) ?? 0;
            // Zero or negative removes the attribute, which turns refresh off.
            set => this.Attributes["data-ahrefresh-interval"] = (value > 0) ? value.ToString() : null;
        }

        protected override Task InitializeAsync()
        {
            // Child content is initialized only during a partial render, when it is actually
            // written; a full render outputs only the loading placeholder.
            if (this.Page.IsPartialRender())
                return base.InitializeAsync();

            return Task.CompletedTask;
        }
        protected override Task BeforeWriteHtmlAsync()
        {
            if (this.Page.IsPartialRender())
                return base.BeforeWriteHtmlAsync();

            return Task.CompletedTask;
        }
        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible)
                return;

            base.WriteHtml(writer);

            // A null Page also counts as partial here, so no script is emitted without a page.
            if (this.Page?.IsPartialRender() != false)
                return;

            writer.Write(@"<script type=""text/javascript"">$(function(){");
            writer.Write(@"AhWeb.PartialRender('" + this.ID + @"');");

            if (this.RefreshInterval > 0)
            {
                // Each tick rereads the interval and redirect attributes from the element, so a
                // partial render can change the interval, stop refresh (0) or redirect.
                writer.Write(@"function refresh() {");
                writer.Write(@"var el = document.getElementById('" + this.ID + @"');");
                writer.Write(@"var redirect = el.getAttribute('data-ahredirect');");

                writer.Write(@"var interval = parseInt(el.getAttribute('data-ahrefresh-interval'));");
                writer.Write(@"if (redirect) window.location = redirect;");
                writer.Write(@"else if (interval > 0) setTimeout(function(){ AhWeb.PartialRender(el); refresh(); }, interval);");
                
                writer.Write(@"} ");
                writer.Write(@"refresh();");
            }

            writer.Write(@"});</script>");

        }
        protected override void WriteInnerHtml(SlimHtmlTextWriter writer)
        {
            // Same null-Page rule as in WriteHtml: the real content is written whenever there is
            // no full-page render.
            if (this.Page?.IsPartialRender() != false)
            {
                base.WriteInnerHtml(writer);
                return;
            }

            this.LoadingContent?.WriteHtml(writer);
        }
    }
}
