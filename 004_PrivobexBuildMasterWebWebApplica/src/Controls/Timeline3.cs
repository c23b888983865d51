/*
 * Renders a list of Timeline3Item entries as a timeline whose CSS classes reflect the number of
 * items and the triangle setting. Items come in through the constructor or AddItems. During
 * initialization the classes are set and a jQuery script is emitted that makes each entry
 * clickable as a whole, reusing the entry's single link.
 */
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls;

internal class Timeline3 : Ul
{
    public bool DisplayTriangles { get; set; } = true;

    public Timeline3()
    {
        this.ID = "timeline3";
    }
    public Timeline3(IEnumerable<Timeline3Item> items)
        : this()
    {
        if (items == null)
            throw new ArgumentNullException(nameof(items));

        this.Controls.Add(items.ToArray());
    }

    public IEnumerable<Timeline3Item> Items => this.Controls.OfType<Timeline3Item>();

    public void AddItems(IEnumerable<Timeline3Item> items)
    {
        if (items == null)
            throw new ArgumentNullException(nameof(items));

        this.Controls.Add(items.ToArray());
    }
    public void AddItems(params Timeline3Item[] items) => this.AddItems((IEnumerable<Timeline3Item>)items);
    protected override async Task InitializeAsync()
    {
        await base.InitializeAsync();

        // Counts only Timeline3Item children, so the script control added below is excluded. Four
        // items give "e4", zero give "e0", and seven or more give "ex".
        var itemCount = this.Items.Count();
        this.Classes.Add("timeline3");
        if (!this.DisplayTriangles)
            this.Classes.Add("no-triangles");
        this.Classes.Add("e" + (itemCount > 6 ? "x" : itemCount.ToString()));

        this.Controls.Add(new RenderJQueryDocReadyDelegator(w =>
        {
            w.WriteLine("$('#{0} > li').each(function(){{", this.ID);
            // Entries with no link or with several links are left as they are.
            w.WriteLine(" var $a = $(this).find('a'); if ($a.length != 1) return;");
            // The link's own onclick is blanked so a click on it only bubbles up to the li, whose
            // handler runs the saved onclick code bound to the link and then follows href.
            w.WriteLine(" var c = $a.attr('onclick'); $a.attr('onclick','return false;')");
            w.WriteLine(" var h = $a.attr('href');");
            w.WriteLine(" var o = $.proxy(new Function(c),$a[0]);");
            w.WriteLine(" $(this).css('cursor','pointer').click(function(){");
            // A false return from the original onclick cancels navigation, matching how a link
            // treats "return false".
            w.WriteLine("  if (c && o() === false) return; if (h) window.location=h;");
            w.WriteLine(" });");
            w.WriteLine("});");
        }));
    }
}
