/*
 * Puts a tab strip and a button together in a div with class tabs-and-button-wrapper. The two
 * constructors differ only in the type they accept for the tabs.
 */
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls
{
    public class TabsAndButtonContainer : Div
    {
        public TabsAndButtonContainer(Element tabs, Element button)
        {
            this.Controls.Add(tabs);
            this.Controls.Add(button);
        }

        public TabsAndButtonContainer(SimplePageControl tabs, Element button)
        {
            this.Controls.Add(tabs);
            this.Controls.Add(button);
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // The wrapper class is added at render time rather than in the constructors.
            this.Classes.Add("tabs-and-button-wrapper");
            base.WriteHtml(writer);
        }
    }
}
