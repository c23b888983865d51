/*
 * Wraps IconCharacterLinkBox controls in a div marked as a link-box collection. It requests the
 * same stylesheets as the boxes, so the styling is present even when no box is given.
 */
using System.Collections.Generic;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls
{
    public sealed class LinkBoxCollection : Div
    {
        public LinkBoxCollection(params IconCharacterLinkBox[] boxes)
        {
            AhControls.AddRange(this.Controls, boxes);
        }

        protected override IEnumerable<ClientResource> GetClientResources()
        {
            yield return new StylesheetResource(this.GetType().Assembly, "/Controls/__ToPrivobexLib/LinkBox.cs.css");
            if (Privobex.BuildMaster.Users.UserConfig.DarkMode)
                yield return new StylesheetResource(this.GetType().Assembly, "/Controls/__ToPrivobexLib/LinkBox.cs.DarkMode.css");
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // The class is inserted at position 0 during rendering, so it comes before any classes
            // a caller has added.
            this.Classes.Insert(0, "link-box-collection");
            base.WriteHtml(writer);
        }
    }
    
}
