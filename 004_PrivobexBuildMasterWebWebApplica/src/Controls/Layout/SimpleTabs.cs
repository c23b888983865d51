/*
 * Renders SimpleTab objects as an underlined tab strip followed by their content divs, then writes
 * an inline script that calls SimpleTabs.Init on this element once the page is ready. The first
 * heading gets current-tab. Each heading and its content div share a data-id index, so tabs "Text"
 * and "Preview" become pairs "0" and "1".
 */
#nullable disable

using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls.Layout;

internal sealed class SimpleTabs : Div
{
    public SimpleTabs(params SimpleTab[] tabs)
    {
        ArgumentNullException.ThrowIfNull(tabs);

        // A required ID ensures the '#' + ID selector written by WriteJavaScript matches this
        // element.
        this.IsIdRequired = true;

        var tabCtl = new UnderlinedTabs();
        this.Controls.Add(tabCtl);

        for (var i = 0; i < tabs.Length; i++)
        {
            var tab = tabs[i];

            var heading = new Tab(tab.Heading, "#" + tab.ID, false) { IsIdRequired = true };
            heading.Attributes.Add("data-id", i.ToString());
            tab.HeadingTab = heading;

            if (i == 0)
            {
                heading.Classes.Add("current-tab");
            }

            tabCtl.Controls.Add(heading);
            tab.Contents.Attributes["data-id"] = i.ToString();

            this.Controls.Add(tab.Contents);
        }
    }

    protected override IEnumerable<Privobex.Web.ClientResources.ClientResource> GetClientResources()
    {
        // jQuery is needed because the inline script runs inside $(function(){...}).
        yield return Privobex.Web.ClientResources.PrivobexLibCR.jquery;
        yield return this.GetSideBySideJavaScriptResource();
    }
    protected override void WriteHtml(Privobex.Web.SlimHtmlTextWriter writer)
    {
        base.WriteHtml(writer);
        this.WriteJavaScript(writer);
    }

    private void WriteJavaScript(TextWriter writer)
    {
        writer.Write("<script type=\"text/javascript\">$(function(){SimpleTabs.Init(");
        PrivobexLib.Util.JavaScript.WriteJson(
            writer,
            new
            {
                rootTabSelector = '#' + this.ID
            }
        );
        writer.Write(");});</script>");
    }
}
