/*
 * Renders a list of linked entries, each showing an optional icon, a heading and an optional
 * description. Each item either navigates via Href or posts a "click" event back to a handler, and
 * the setters make these two modes exclusive. During rendering, an item with a handler gets an
 * onclick script that starts the postback. The event then comes back through ProcessEventAsync,
 * and the anchor's name attribute serves as the post key.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Privobex.Web.Controls.Layout
{
    /// <summary>Renders a listing of icons, titles, and descriptions.</summary>
    public class PickList2 : SimpleHtml.Ul
    {
        /// <summary>Initializes a new instance of the <see cref="PickList2"/> class.</summary>
        public PickList2()
        {
            // Inserted at index zero, so "item-pick-list" comes before any other class in the
            // list.
            this.Classes.Insert(0, "item-pick-list");
        }
        /// <summary>Initializes a new instance of the <see cref="PickList2"/> class.</summary>
        public PickList2(IEnumerable<PickListItem2> listItems)
            : base(listItems)
        {
            this.Classes.Insert(0, "item-pick-list");
        }
        /// <summary>
        /// The cast is needed because without it the array would bind back to this same constructor
        /// rather than the IEnumerable one.
        /// </summary>
        public PickList2(params PickListItem2[] listItems)
            : this((IEnumerable<PickListItem2>)listItems)
        {
        }
    }

    /// <summary>Renders a listing of icons, titles, and descriptions.</summary>
    public class PickListItem2 : SimpleHtml.Li, ISimpleEventProcessor, ISimplePostControl
    {
        private readonly SimpleHtml.A a = new SimpleHtml.A();
        /// <summary>
        /// The description paragraph and the icon start hidden, and become visible only when
        /// Description or IconUrl is set to a non-null value.
        /// </summary>
        private readonly SimpleHtml.P p = new SimpleHtml.P { Visible = false };
        private readonly SimpleHtml.H3 h3;
        private readonly SimpleHtml.Img img = new SimpleHtml.Img { Visible = false };
        private Action click;
        private Func<Task> clickAsync;

        public PickListItem2()
            : this(new SimpleHtml.H3())
        {
        }
        /// <summary>
        /// The shared root constructor. It nests img, h3 and p inside the anchor in that order,
        /// makes the anchor the item's only child, and starts the item in the "no-desc" state.
        /// </summary>
        private PickListItem2(SimpleHtml.H3 heading)
        {
            this.h3 = heading;

            this.Classes.Add("no-desc");

            this.a.Controls.Add(this.img, this.h3, this.p);
            this.Controls.Add(this.a);
        }
        public PickListItem2(string href, string heading, string description, string iconUrl = null)
            : this(href, new SimpleHtml.H3(heading), description, iconUrl)
        {
        }
        public PickListItem2(string href, SimpleHtml.H3 heading, string description, string iconUrl = null)
            : this(heading)
        {
            // Href is assigned while no handler exists, so its exclusivity check passes.
            this.Href = href;
            this.Description = description;
            this.IconUrl = iconUrl;
        }
        /// <summary>
        /// Taking a tuple keeps this private overload apart from the public string-based
        /// constructors.
        /// </summary>
        private PickListItem2((string heading, string description, string iconUrl) args)
            : this(new SimpleHtml.H3(args.heading))
        {
            this.Description = args.description;
            this.IconUrl = args.iconUrl;
        }
        /// <summary>
        /// The null is cast to string so that the tuple literal gets a string element type and
        /// binds to the private tuple constructor.
        /// </summary>
        public PickListItem2(string heading, string description, Action click)
            : this((heading, description, (string)null))
        {
            // Assigned to the field directly. Href is still null here, so the exclusivity rule
            // holds.
            this.click = click;
        }
        public PickListItem2(string heading, string description, Func<Task> clickAsync)
            : this((heading, description, (string)null))
        {
            this.clickAsync = clickAsync;
        }
        public PickListItem2(string heading, string description, string iconUrl, Action click)
            : this((heading, description, iconUrl))
        {
            this.click = click;
        }
        public PickListItem2(string heading, string description, string iconUrl, Func<Task> clickAsync)
            : this((heading, description, iconUrl))
        {
            this.clickAsync = clickAsync;
        }

        public string Href
        {
            get => this.a.Href;
            set
            {
                // Throws whenever a handler exists, even when the new value is null.
                if (this.click != null || this.clickAsync != null)
                    throw new InvalidOperationException("Cannot set both Click or ClickAsync and Href.");

                this.a.Href = value;
            }
        }
        public Action Click
        {
            get => this.click;
            set
            {
                // Throws whenever Href is non-null, even when the new value is null.
                if (this.Href != null)
                    throw new InvalidOperationException("Cannot set both Href and Click.");

                if (this.clickAsync != null)
                    throw new InvalidOperationException("Cannot set both Click and ClickAsync.");

                this.click = value;
            }
        }
        public Func<Task> ClickAsync
        {
            get => this.clickAsync;
            set
            {
                if (this.Href != null)
                    throw new InvalidOperationException("Cannot set both Href and ClickAsync.");

                if (this.click != null)
                    throw new InvalidOperationException("Cannot set both Click and ClickAsync.");

                this.clickAsync = value;
            }
        }
        public string Heading
        {
            get => this.h3.InnerText;
            set
            {
                this.h3.InnerText = value;
                // A null heading hides the h3 instead of rendering it empty.
                this.h3.Visible = value != null;
            }
        }
        public string Description
        {
            get => this.p.InnerText;
            set
            {
                this.p.InnerText = value;
                this.p.Visible = value != null;
                // The "no-desc" class tracks whether a description is present. For example,
                // setting "Runs tests" removes it, and setting null adds it back.
                if (value != null)
                    this.Classes.Remove("no-desc");
                else
                    this.Classes.Add("no-desc");
            }
        }
        public string IconUrl
        {
            get => this.img.Src;
            set
            {
                this.img.Src = value;
                this.img.Visible = value != null;
            }
        }
        public bool NavigateParent
        {
            get => this.a.Target == "_top";
            // Setting false clears the target completely, and the getter reports true only for
            // "_top".
            set => this.a.Target = value ? "_top" : null;
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // The script passes 'click', which is the only event name that ProcessEventAsync
            // accepts.
            if (this.click != null || this.clickAsync != null)
                this.a.Attributes["onclick"] = "AhValidation.TriggerBlockedPostBack(this, true, 'click');";

            base.WriteHtml(writer);
        }

        Task ISimpleEventProcessor.ProcessEventAsync(string eventName, string eventArgument)
        {
            if (eventName != "click")
                throw new InvalidOperationException("Expected eventName to be \"click\".");

            // If both handlers were somehow set, the async one wins. If neither is set, the task
            // completes without doing anything.
            if (this.ClickAsync != null)
            {
                return this.ClickAsync();
            }
            else
            {
                this.Click?.Invoke();
                return Task.CompletedTask;
            }
        }

        string ISimplePostControl.Key
        {
            get => this.a.Attributes["name"];
            set => this.a.Attributes["name"] = value;
        }
        /// <summary>
        /// Posted values are ignored, because only the event routed through ProcessEventAsync
        /// matters.
        /// </summary>
        void ISimplePostControl.SetValues(string[] values)
        {
        }
    }
}
