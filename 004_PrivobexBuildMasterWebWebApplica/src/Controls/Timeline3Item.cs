/*
 * Builds one timeline entry: a title block above a nested list of Li items, with a CSS class taken
 * from its status. The title and items can be set up to initialization, when the status class is
 * added.
 */
using Privobex.BuildMaster.Web.Controls;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls;

internal class Timeline3Item : Li
{
    private Div divTitle;
    private Ul ulItems;

    public Timeline3Item()
    {
        this.Status = StatusType.NotApplicable;
        this.divTitle = new Div { Class = "title" };
        this.ulItems = new Ul();

        this.Controls.Add(divTitle, new Div(ulItems) { Class = "items" });
    }
    public Timeline3Item(IEnumerable<Li> items)
        : this()
    {
        if (items == null)
            throw new ArgumentNullException(nameof(items));

        this.ulItems.Controls.Add(items.ToArray());
    }
    public Timeline3Item(params Li[] items)
        : this((IEnumerable<Li>)items)
    {
    }

    public string Title
    {
        get => this.divTitle.InnerText;
        set
        {
            this.divTitle.InnerText = value;
            // The same text also goes into the title attribute, so it shows as a tooltip.
            this.divTitle.Attributes["title"] = value;
        }
    }
    /// <summary>
    /// Only Li children of the inner list are returned.
    /// </summary>
    public IEnumerable<Li> Items => this.ulItems.Controls.OfType<Li>();
    public StatusType Status { get; set; }

    public void AddItems(IEnumerable<Li> items)
    {
        if (items == null)
            throw new ArgumentNullException(nameof(items));

        this.ulItems.Controls.Add(items.ToArray());
    }
    public void AddItems(params Li[] items) => this.AddItems((IEnumerable<Li>)items);
    protected override async Task InitializeAsync()
    {
        await base.InitializeAsync();

        // The enum name is lower-cased, so the default NotApplicable becomes the class
        // "notapplicable".
        this.Classes.Add(this.Status.ToString().ToLowerInvariant());
    }
}
