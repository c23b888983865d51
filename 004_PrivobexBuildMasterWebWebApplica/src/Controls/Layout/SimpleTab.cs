/*
 * Pairs a tab heading with its content div. The constructor derives an HTML ID from the heading
 * and gives it to the div, then marks the div as a simple-tab and hides it with display:none.
 * SimpleTabs later fills HeadingTab and points the heading's link at this ID.
 */
#nullable disable

using System.Text.RegularExpressions;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls.Layout;

internal sealed class SimpleTab
{
    private static readonly LazyRegex IdRegex = new("[^a-z0-9]", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public SimpleTab(string heading, Div contents)
    {
        contents.IsIdRequired = true;
        this.ID = WUtil.GetHtmlId(heading);

        contents.ID = this.ID;
        contents.Classes.Add("simple-tab");
        contents.Style += "display:none;";

        this.Heading = heading;
        this.Contents = contents;
    }

    public string Heading { get; }
    public Div Contents { get; }

    public string ID { get; }
    public Tab HeadingTab { get; set; }
}
