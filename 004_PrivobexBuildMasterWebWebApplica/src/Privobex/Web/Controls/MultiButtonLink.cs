/*
 * Renders a group of links as a multi-button. Each link is wrapped in its own list item, and the
 * list is written inside a div with class multi-button. Nothing at all is written when no link is
 * visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls
{

    public sealed class MultiButtonLink : Ul
    {
        /// <summary>
        /// Holds the bare links beside the Li wrappers, so visibility can be counted without
        /// unwrapping Controls.
        /// </summary>
        private readonly List<A> links = new List<A>();

        public MultiButtonLink(IEnumerable<A> links)
        {
            this.IsIdRequired = true;
            foreach (var l in links)
                this.AddLink(l);
        }
        public MultiButtonLink(params A[] links)
            : this(links.AsEnumerable())
        {
        }

        public void AddLink(A link)
        {
            this.Controls.Add(new Li(link));
            this.links.Add(link);
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // For example, with three links of which one is visible, the list gets the "single"
            // class. With none visible, neither the div nor the list is written.
            int visibleLinks = this.links.Count(l => l.Visible);
            if (visibleLinks > 0)
            {
                if (visibleLinks == 1)
                    this.Classes.Add("single");

                foreach (A link in this.Controls.OfType<Li>().SelectMany(l => l.Controls.OfType<A>()))
                {
                    // Appends to any existing onclick handler, so focus leaves the button after a
                    // click.
                    link.Attributes["onclick"] += "this.blur();";
                }

                writer.WriteStartTag("div");
                writer.WriteClassAttribute("multi-button");
                base.WriteHtml(writer);
                writer.WriteEndTag();
            }
        }
    }
}
