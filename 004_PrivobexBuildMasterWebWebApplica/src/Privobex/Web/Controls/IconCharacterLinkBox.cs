/*
 * Builds an inline link box: an anchor holding an icon, a heading that repeats the title, and a
 * description block. It also requests the shared link-box stylesheet, plus a dark-mode stylesheet
 * when the user's config has dark mode on.
 */
using System.Collections.Generic;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls
{
    public sealed class IconCharacterLinkBox : A
    {
        public IconCharacterLinkBox(LinkBoxIconType type, string iconValue, string href, string title, params object[] descriptionContent)
        {
            this.Classes.Add("inline-link-box");
            this.Title = title;
            this.Href = href;

            // The icon type decides how iconValue is used. For Class it is appended to the div's
            // CSS classes and the div stays empty. For Image it is passed to an Img control. Any
            // other type puts it inside the div as content.
            if (type == LinkBoxIconType.Class)
                this.Controls.Add(new Div() { Class = "character-icon "+iconValue });
            else if (type == LinkBoxIconType.Image)
                this.Controls.Add(new Img(iconValue) { Class = "character-icon" });
            else
                this.Controls.Add(new Div(iconValue) { Class = "character-icon" });

            // The heading reuses Title, so the tooltip and the visible heading always show the
            // same text.
            AhControls.Add(this.Controls,
                new H3(this.Title),
                new Div(descriptionContent) { Class = "description" }
            );
        }
        /// <summary>
        /// The dark-mode stylesheet is added on top of the base one, not in place of it.
        /// </summary>
        protected override IEnumerable<ClientResource> GetClientResources()
        {
            yield return new StylesheetResource(this.GetType().Assembly, "/Controls/__ToPrivobexLib/LinkBox.cs.css");
            if (Privobex.BuildMaster.Users.UserConfig.DarkMode)
                yield return new StylesheetResource(this.GetType().Assembly, "/Controls/__ToPrivobexLib/LinkBox.cs.DarkMode.css");
        }
    }
}
