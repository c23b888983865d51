/*
 * Builds the layout pieces of a page: each class is an Element rendered as a div, ul or li with
 * fixed CSS classes, and its constructor content is passed to the base. A few add behaviour.
 * Banner writes an extra wrapper div and puts "banner" first in its classes only while it renders.
 * Tab keeps its selected state as a CSS class. SimpleFilter fills its bound controls from the
 * query string when it initializes, then writes a search box that names its target's ID.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout
{
    /// <summary>The row of buttons under a form.</summary>
    public class ActionButtonContainer : Element
    {
        public ActionButtonContainer(params object[] content) : base("div", content) => this.Classes.Add("action-button-container");
    }

    public class FlexActionButtonContainer : Element
    {
        public FlexActionButtonContainer(params object[] content) : base("div", content) => this.Classes.Add("action-button-container flex");
    }

    /// <summary>A popup filling its window: the content grows, the button bar stays at the bottom.</summary>
    public class FlexPopupEditor : Element
    {
        public FlexPopupEditor(params object[] content) : base("div", content) => this.Classes.Add("flex-popup-editor");
    }

    public class ContentContainer : Element
    {
        public ContentContainer(params object[] content) : base("div", content) => this.Classes.Add("content-container");

        /// <summary>
        /// Hides the base Add so that a call returns this ContentContainer and calls can be
        /// chained.
        /// </summary>
        public new ContentContainer Add(params object[] content)
        {
            this.Controls.Add(content);
            return this;
        }
    }

    /// <summary>A box with a heading (text, or a <see cref="TitledContainerHeading"/>) above its content.</summary>
    public class TitledContainer : Element
    {
        public TitledContainer(object heading, params object[] content) : base("div")
        {
            this.Classes.Add("titled-container");
            // A heading that is already a simple control is used as it is; anything else becomes a
            // TitledContainerHeading from its string form, and a null heading stays null. The
            // content goes into a div with class "content" after the heading.
            this.Controls.Add(heading is ISimpleControl ? heading : new TitledContainerHeading(heading?.ToString()), new Div(content) { Class = "content" });
        }
    }

    public class TwoColumnContainer : Element
    {
        public TwoColumnContainer(object left, object right) : base("div", new Div(left), new Div(right)) => this.Classes.Add("two-column");
        /// <summary>
        /// Wraps each argument in its own Div, so three arguments give three column divs. With
        /// exactly two arguments the compiler picks the overload above, which gives the same
        /// structure.
        /// </summary>
        public TwoColumnContainer(params object[] columns) : base("div", columns.Select(c => new Div(c))) => this.Classes.Add("two-column");
    }

    /// <summary>The page's banner: its title and sections (filters, actions).</summary>
    public class Banner : Element
    {
        /// <summary>
        /// Plain strings become H1 titles and other content passes through unchanged. No class is
        /// added here, because "banner" is added only during WriteHtml.
        /// </summary>
        public Banner(params object[] content) : base("div") => this.Controls.Add(content.Select(c => c is string s ? new H1(s) : c));

        /// <summary>
        /// Extra classes for the outer wrapper div, not for the banner element inside it.
        /// </summary>
        public List<string> WrapperCssClasses { get; } = [];

        protected internal override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // Returning before the wrapper is opened means a hidden banner writes nothing at all,
            // not even the wrapper.
            if (!this.Visible)
                return;
            writer.WriteStartTag("div");
            // "banner-wrapper" always comes first, followed by WrapperCssClasses in their list
            // order.
            writer.WriteClassAttribute(new[] { "banner-wrapper" }.Concat(this.WrapperCssClasses));
            // "banner" is inserted only for this write and removed again afterwards, so rendering
            // the banner twice does not leave two "banner" entries.
            this.Classes.Insert(0, "banner");
            base.WriteHtml(writer);
            this.Classes.RemoveAt(0);
            writer.WriteEndTag();
        }
    }

    public class BannerSection : Element
    {
        public BannerSection(params object[] content) : base("div", content) => this.Classes.Add("banner-section");
        public BannerSection(string label, params object[] content) : base("div")
        {
            this.Classes.Add("banner-section");
            // The label is written before the content.
            this.Controls.Add(new Label(label), content);
        }
    }

    public class Tab : Element
    {
        public Tab(object text, string target, bool selected = false) : base("li", new A(target, text))
        {
            this.Selected = selected;
        }
        public Tab(Element link, bool selected = false) : base("li", link)
        {
            this.Selected = selected;
        }

        public bool Selected
        {
            // Selected has no field of its own; it is true exactly when the "selected" class is
            // present.
            get => this.Classes.Contains("selected");
            set
            {
                // Removing first means that setting true twice leaves one entry, and setting false
                // clears it.
                this.Classes.Remove("selected");
                if (value)
                    this.Classes.Add("selected");
            }
        }
    }

    /// <summary>A row of tabs (links to the pages they stand for).</summary>
    public class UnderlinedTabs : Element
    {
        /// <summary>
        /// The cast selects the IEnumerable overload; without it the call would bind to this same
        /// params constructor.
        /// </summary>
        public UnderlinedTabs(params Tab[] tabs) : this((IEnumerable<Tab>)tabs) { }
        public UnderlinedTabs(IEnumerable<Tab> tabs) : this("underlined", tabs) { }
        /// <summary>
        /// The style comes from the subclasses, giving "tabs underlined", "tabs solid" or "tabs
        /// hollow" in a single class entry.
        /// </summary>
        protected UnderlinedTabs(string style, IEnumerable<Tab> tabs) : base("ul", tabs) => this.Classes.Add("tabs " + style);

        /// <summary>
        /// Hides the base Add so that calls chain; on SolidTabs or HollowTabs the returned type is
        /// still UnderlinedTabs.
        /// </summary>
        public new UnderlinedTabs Add(params Tab[] tabs)
        {
            this.Controls.Add(tabs);
            return this;
        }
        public UnderlinedTabs Add(string text, string url, bool selected = false) => this.Add(new Tab(text, url, selected));
    }

    public class SolidTabs : UnderlinedTabs
    {
        public SolidTabs(params Tab[] tabs) : base("solid", tabs) { }
        public SolidTabs(IEnumerable<Tab> tabs) : base("solid", tabs) { }
    }

    public class HollowTabs : UnderlinedTabs
    {
        public HollowTabs(params Tab[] tabs) : base("hollow", tabs) { }
        public HollowTabs(IEnumerable<Tab> tabs) : base("hollow", tabs) { }
    }

    /// <summary>A text box that shows only the rows (or items) of the target that contain what is typed.</summary>
    public class SimpleFilter : Element
    {
        /// <summary>
        /// The target's ID is written into the search box's data-ah-filter attribute, so the
        /// constructor requires the target to have an ID.
        /// </summary>
        private readonly Element target;

        public SimpleFilter(Element target, params object[] content) : base("div", content)
        {
            this.target = target;
            target.IsIdRequired = true;
            this.Classes.Add("simple-filter");
        }

        /// <summary>
        /// Adds a filter control bound to a query-string argument: it shows the argument's current value, and a change
        /// reloads the page with the new value.
        /// </summary>
        public void Add(string argumentName, Element control)
        {
            // This attribute marks the control as bound, and InitializeAsync reads it back to find
            // the query-string argument.
            control.Attributes["data-ah-filter-arg"] = argumentName;
            this.Controls.Add(control);
        }

        protected internal override System.Threading.Tasks.Task InitializeAsync()
        {
            // Without a page, context or query string, no values are applied and the controls keep
            // their own values.
            var query = this.Page?.Context?.Request.QueryString;
            if (query != null)
            {
                // Only direct Element children that carry the marker attribute are filled; content
                // passed to the constructor is skipped.
                foreach (var c in this.Controls.OfType<Element>().Where(c => c.Attributes["data-ah-filter-arg"] != null))
                {
                    // For Add("status", list) and a URL with ?status=open, the control gets
                    // SetValues(["open"]). An absent argument gives null and leaves the control
                    // unchanged, and only controls that accept posted values are set.
                    var value = query[c.Attributes["data-ah-filter-arg"]];
                    if (value != null && c is ISimplePostControl p)
                        p.SetValues([value]);
                }
            }
            return base.InitializeAsync();
        }

        protected internal override void WriteInnerHtml(SlimHtmlTextWriter writer)
        {
            // The search box is written before the child controls, so it always comes first inside
            // the filter div.
            writer.WriteStartTag("input");
            writer.WriteAttribute("type", "search");
            writer.WriteAttribute("placeholder", "Filter...");
            writer.WriteAttribute("data-ah-filter", this.target.ID);
            writer.WriteEndTag();
            base.WriteInnerHtml(writer);
        }
    }
}
