/*
 * Lays out a sequence of items, such as pipeline stages, in rows. The rows are joined by
 * row-separator divs, and each item can show a separator icon before the next one. Timeline4 keeps
 * the item list and the row now being filled. Add marks the previous item's separator visible,
 * sets the row's count class, and starts a new row when the count calls for one. Timeline4Item
 * wraps a title, an optional list of entries and a separator image. Its status and custom class
 * are applied as CSS classes on the item div.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web.Controls;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;

internal class Timeline4 : Div
{
    /// <summary>
    /// Rows hold five items, except that a timeline of exactly six keeps all six in one row.
    /// </summary>
    private const int itemsPerRow = 5;

    private readonly List<Timeline4Item> items = new();

    /// <summary>
    /// Points at this control itself; new rows and row separators are appended here.
    /// </summary>
    private Div divContainer;
    /// <summary>
    /// Row that receives the next added item; it is replaced each time a new row starts.
    /// </summary>
    private Div divCurrentRow;

    public Timeline4()
    {
        this.IsIdRequired = true;
        this.Class = "timeline4";

        this.divContainer = this;
        this.divCurrentRow = new Div();
     
        this.divContainer.Controls.Add(this.divCurrentRow);
    }

    public Timeline4(Pipeline p) : this()
    {
        foreach ( var stage in p.Stages )
        {
            this.Add(new Timeline4Item(p, stage));
        }
    }

    public void Add(Timeline4Item item)
    {
        // Only the previous item gets a separator, so the last item never shows one.
        if (this.items.Any())
            this.items.Last().ShowSeparator = true;

        this.items.Add(item);

        var count = this.items.Count;

        // Up to six items stay in the first row, whose class records the count, for example "row
        // _4".
        if (count <= itemsPerRow + 1)
        {
            this.divCurrentRow.Class = "row _" + count.ToString();
        }
        else if (count % itemsPerRow == 1 || count == itemsPerRow + 2)
        {
            // A new row starts at counts 7, 11, 16, 21 and so on. At 7 the sixth item is moved out
            // of the first row, so rows hold 5 and then 2. At 11 the second row already has items
            // 6 to 10, so item 11 starts the third row.
            ISimpleControl previous = null;

            // previous item added alone on row (special case)
            if (count == itemsPerRow + 2)
            {
                // The first row now holds exactly five items, so it takes the general class.
                this.divCurrentRow.Class = "row _X";
                previous = this.divCurrentRow.Controls[this.divCurrentRow.Controls.Count - 1];
                this.divCurrentRow.Controls.Remove(previous);
            }

            // Each break between rows adds a separator div with left, middle and right line
            // pieces.
            this.divContainer.Controls.Add(
                new SimpleHtml.Div(
                    new Div { Class = "line left" },
                    new Div { Class = "line middle" },
                    new Div { Class = "line right" }
                )
                {
                    Class = "row-separator"
                }
            );

            // start a new row
            this.divCurrentRow = new Div
            {
                Class = "row _X"
            };

            // re-add the item to the new row (special case)
            if (count == itemsPerRow + 2)
                this.divCurrentRow.Controls.Add(previous);

            this.divContainer.Controls.Add(this.divCurrentRow);
        }

        // Every item lands in whichever row is current after the checks above.
        this.divCurrentRow.Controls.Add(item);
    }

    /// <summary>
    /// Swaps the previous custom class for the new one on the container; null or whitespace values
    /// only remove.
    /// </summary>
    public string CustomClass
    {
        get => field;
        set
        {
            if (!string.IsNullOrWhiteSpace(field))
                this.divContainer.Classes.Remove(field);

            field = value;

            if (!string.IsNullOrWhiteSpace(field))
                this.divContainer.Classes.Add(field);
        }
    }

    /// <summary>
    /// Read-only view, so items are added only through Add and the row layout stays in step.
    /// </summary>
    public IReadOnlyList<Timeline4Item> Items => this.items;

    /// <summary>
    /// One timeline entry: an item div with title and list, followed by a separator div holding the
    /// promotion icon.
    /// </summary>
    public class Timeline4Item : SimplePageControl
    {
        public const string IconUrlFastForward = "/Resources/Images/pipelines/fast-forward.svg";
        public const string IconUrlGrayPlayButton = "/Resources/Images/pipelines/gray-play-button.svg";
        public const string IconUrlGreenPlayButton = "/Resources/Images/pipelines/green-play-button.svg";
        public const string IconUrlCheck = "/Resources/Images/pipelines/check.svg";
        public const string IconUrlNoEntry = "/Resources/Images/pipelines/red-no-entry.svg";
        public const string IconUrlLoading = "/Resources/Images/pipelines/status-loading.gif";
        public const string IconUrlGrayClock = "/Resources/Images/pipelines/gray-clock.svg";
        public const string IconUrlPurpleClock = "/Resources/Images/pipelines/purple-clock.svg";

        private Div divItem;
        private Div divTitle;
        private Ul ulItems;
        private Div divSeparator;
        private Img imgSeparator;

        /// <summary>
        /// Attributes apply to the inner item div, not to the outer control.
        /// </summary>
        public AttributeCollection Attributes => this.divItem.Attributes;

        public Timeline4Item()
        {
            this.ulItems = new Ul { Visible = false };
            this.divTitle = new Div { Class = "title" };

            // The "empty" class stays until the first list entry is added.
            this.divItem = new Div(this.divTitle, this.ulItems) { Class = "item empty" };
            this.Controls.Add(this.divItem);

            this.imgSeparator = new Img { Visible = false };
            // Stays hidden until the owning timeline sets ShowSeparator for a following item.
            this.divSeparator = new Div(this.imgSeparator) { Class = "item-separator", Visible = false };
            this.Controls.Add(this.divSeparator);
        }

        public Timeline4Item(Pipeline pipeline, PipelineStage stage) : this()
        {
            this.Title.InnerText = stage.Name;
            this.Title.Title = stage.Name;

            // Auto-promotion shows a clock when the next stage's gate has deployment windows. For
            // the last stage TryGetNextStage gives null, the comparison with true fails, and the
            // fast-forward icon is used.
            if (stage.AutoPromote)
            {
                if (pipeline?.TryGetNextStage(stage)?.Gate.DeploymentWindows.Any() == true)
                {
                    this.SeparatorImageSrc = IconUrlGrayClock;
                    this.SeparatorImageTitle = "Await Deployment Windows";
                }
                else
                {
                    this.SeparatorImageSrc = IconUrlFastForward;
                    this.SeparatorImageTitle = "Automatically Promote";
                }
            }
            else
            {
                this.SeparatorImageSrc = IconUrlGrayPlayButton;
                this.SeparatorImageTitle = "Manually Promote";
            }
        }

        public Timeline4Item(ISimpleControl titleContent, params Li[] items) : this()
        {
            this.divTitle.Controls.Add(titleContent);

            // A params array can still be passed as an explicit null, which leaves the item empty.
            if (items == null)
                return;

            foreach (var li in items)
                this.Add(li);
        }

        public void Add(Li li)
        {
            // Adding any entry drops the "empty" class and shows the list.
            this.divItem.Classes.Remove("empty");
            this.ulItems.Visible = true;
            this.ulItems.Controls.Add(li);

            var count = this.ulItems.Controls.Count;

            // The list class reflects the entry count: "_1", "_2", or "_X" for three or more.
            if (count == 1)
                this.ulItems.Class = "_1";
            else if (count == 2)
                this.ulItems.Class = "_2";
            else if (count > 2)
                this.ulItems.Class = "_X";
        }

        public Div Title => this.divTitle;

        public bool ShowSeparator
        {
            get => this.divSeparator.Visible;
            set => this.divSeparator.Visible = value;
        }

        public string SeparatorImageSrc
        {
            get => this.imgSeparator.Src;
            set
            {
                this.imgSeparator.Src = value;
                // An empty source hides the image instead of rendering a broken one.
                this.imgSeparator.Visible = !string.IsNullOrEmpty(value);
            }
        }

        public string SeparatorImageTitle
        {
            // Stored as the image's title attribute, shown as a tooltip on the icon.
            get => this.imgSeparator.Attributes["title"];
            set => this.imgSeparator.Attributes["title"] = value;
        }

        /// <summary>
        /// Works like Timeline4.CustomClass but on the item div.
        /// </summary>
        public string CustomClass
        {
            get => field;
            set
            {
                if (!string.IsNullOrWhiteSpace(field))
                    this.divItem.Classes.Remove(field);

                field = value;

                if (!string.IsNullOrWhiteSpace(field))
                    this.divItem.Classes.Add(field);
            }
        }

        /// <summary>
        /// Removes the lower-cased name of the old status and adds the new one, so exactly one
        /// status class is present after the first assignment. Before that, no status class is
        /// added.
        /// </summary>
        public StatusType Status
        {
            get => field;
            set
            {
                this.divItem.Classes.Remove(field.ToString().ToLower());
                field = value;
                this.divItem.Classes.Add(field.ToString().ToLower());
            }
        }
    }
}
