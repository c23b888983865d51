/*
 * Emits a script that waits for the DOM to be ready. It then registers the IDs of the given
 * elements with AhWeb as one partial-render set.
 */
using System;
using System.Linq;
using Privobex.Web;
using Privobex.Web.Controls;
using Newtonsoft.Json;

namespace Privobex.Web.Controls
{
    public sealed class PartialRenderSetRegistration : Element
    {
        private readonly Element[] elements;

        public PartialRenderSetRegistration(params Element[] elements)
            : base("script")
        {
            this.elements = elements ?? throw new ArgumentNullException(nameof(elements));
            // Each element is forced to have an ID, so the list sent to the client holds usable
            // IDs.
            foreach (var e in this.elements)
                e.IsIdRequired = true;
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            writer.Write(@"<script type=""text/javascript"">$(function(){");
            // The IDs go out as a JSON array, for example ["a","b"].
            writer.Write(@"AhWeb.RegisterPartialRenderSet(" + JsonConvert.SerializeObject(this.elements.Select(t => t.ID)) + ");");
            writer.WriteLine(@"});</script>");
        }
    }
}
