/*
 * Builds links and buttons that post the page back, open or close modal windows, call server AJAX
 * actions or open popup windows. Each one sets its onclick (and sometimes its href) just before it
 * writes itself. ButtonLink adds its classes at the front only for the write. The postback links
 * expose their name attribute as the post key and run their Click delegates when an event is
 * routed to them. ModalOptions turns the refresh, redirect and update choices into the JSON that
 * modal links and action links pass to client script. ActionHandlerDirective builds an action's
 * URL from a delegate and its arguments, and the delegator classes buffer a delegate's text and
 * write it without encoding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.Web.Controls.ButtonLinks
{
    /// <summary>
    /// A colour other than Default is written as its lowercased name as a class; for example,
    /// LightBlue gives "lightblue".
    /// </summary>
    public enum ButtonColor
    {
        Default,
        Primary,
        Secondary,
        Blue,
        LightBlue,
        CappedBlue,
        Cyan,
        Green,
        Red,
        Error,
        Orange,
        Gold,
        Purple,
        Magenta,
        Gray,
        LightGray,
        Light,
        Stone,
        Black,
        Border,
        CausesUpdate
    }

    /// <summary>A link shown as a button.</summary>
    public class ButtonLink : A
    {
        public ButtonLink() { }
        public ButtonLink(string href, params object[] content) : base(href, content) { }

        public ButtonColor Color { get; set; }
        public bool Solid { get; set; }
        /// <summary>
        /// Hollow has no state of its own: it is the inverse view of Solid.
        /// </summary>
        public bool Hollow
        {
            get => !this.Solid;
            set => this.Solid = !value;
        }

        protected internal override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // The classes are built in the order button, solid, colour. Any class the caller
            // already added is dropped from the list, so nothing is duplicated and RemoveRange
            // takes out only what was inserted. For example, Solid with Color Red and existing
            // classes ["red"] inserts ["button","solid"] and later removes those 2.
            var added = new List<string> { "button" };
            if (this.Solid)
                added.Add("solid");
            if (this.Color != ButtonColor.Default)
                added.Add(this.Color.ToString().ToLowerInvariant());
            added.RemoveAll(this.Classes.Contains);
            this.Classes.InsertRange(0, added);
            base.WriteHtml(writer);
            this.Classes.RemoveRange(0, added.Count);
        }
    }

    /// <summary>A button that posts the page back and runs its <see cref="Click"/> (after the page validates, unless <see cref="CausesValidation"/> is off).</summary>
    public class PostBackButtonLink : ButtonLink, ISimplePostControl, ISimpleEventProcessor, ICausesValidation
    {
        /// <summary>
        /// Postback buttons start solid; the plain ButtonLink default is hollow.
        /// </summary>
        public PostBackButtonLink() => this.Solid = true;
        public PostBackButtonLink(string buttonText, Action postback) : this()
        {
            this.InnerText = buttonText;
            this.Click = postback;
        }
        public PostBackButtonLink(string buttonText, Func<Task> postback) : this()
        {
            this.InnerText = buttonText;
            this.ClickAsync = postback;
        }

        public Action Click { get; set; }
        public Func<Task> ClickAsync { get; set; }
        public bool CausesValidation { get; set; } = true;

        /// <summary>
        /// The name attribute doubles as the post key, so the page finds this button through what
        /// the browser posts.
        /// </summary>
        string ISimplePostControl.Key
        {
            get => this.Attributes["name"];
            set => this.Attributes["name"] = value;
        }
        /// <summary>
        /// A button carries no value, so anything posted for it is ignored.
        /// </summary>
        void ISimplePostControl.SetValues(string[] values) { }

        /// <summary>
        /// ClickAsync wins: when both delegates are set, Click is not run. With neither set, the
        /// event completes and does nothing.
        /// </summary>
        Task ISimpleEventProcessor.ProcessEventAsync(string eventName, string eventArgument)
        {
            if (this.ClickAsync != null)
                return this.ClickAsync();
            this.Click?.Invoke();
            return Task.CompletedTask;
        }

        protected internal override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // A link with no href gets "#" so it still renders as a clickable link. An href the
            // caller already set is kept.
            this.Attributes["href"] ??= "#";
            // The client script is told whether to validate and which event triggered it. The
            // returned value lets the script stop the link's own navigation.
            this.Attributes["onclick"] = $"return AhValidation.TriggerBlockedPostBack(this, {(this.CausesValidation ? "true" : "false")}, 'click');";
            base.WriteHtml(writer);
        }
    }

    /// <summary>A plain link that posts the page back and runs its <see cref="Click"/>, without validating the page.</summary>
    public class PostBackHyperLink : A, ISimplePostControl, ISimpleEventProcessor
    {
        public PostBackHyperLink(string text, Action postback) : base("#", text) => this.Click = postback;

        public Action Click { get; set; }

        string ISimplePostControl.Key
        {
            get => this.Attributes["name"];
            set => this.Attributes["name"] = value;
        }
        void ISimplePostControl.SetValues(string[] values) { }

        Task ISimpleEventProcessor.ProcessEventAsync(string eventName, string eventArgument)
        {
            this.Click?.Invoke();
            return Task.CompletedTask;
        }

        protected internal override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // It always passes false, so this link posts back without running page validation.
            this.Attributes["onclick"] = "return AhValidation.TriggerBlockedPostBack(this, false, 'click');";
            base.WriteHtml(writer);
        }
    }

    /// <summary>Closes the modal window it is in (the opener refreshes when <see cref="TriggerRefresh"/>).</summary>
    public class CloseModalButtonLink : ButtonLink
    {
        public CloseModalButtonLink() : this("Cancel") { }
        public CloseModalButtonLink(string text) : base("#", text) { }
        public CloseModalButtonLink(bool triggerRefresh) : this() => this.TriggerRefresh = triggerRefresh;

        /// <summary>Whether the opener refreshes; when not set, the page's <see cref="SimplePageBase.CloseModalOptions"/> say.</summary>
        public bool? TriggerRefresh { get; set; }

        protected internal override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // The refresh choice is taken from the first of these that is set: this link's
            // TriggerRefresh, then the page's close-modal options, then false.
            bool refresh = this.TriggerRefresh ?? this.Page?.CloseModalOptions?.TriggerRefresh ?? false;
            this.Attributes["onclick"] = "return AhModal.Close(" + (refresh ? "{refresh:true}" : "{}") + ");";
            base.WriteHtml(writer);
        }
    }

    /// <summary>Options for what the page does when a modal window opened from it closes.</summary>
    internal static class ModalOptions
    {
        /// <summary>
        /// At most one option is written, in this priority: refresh, then redirect, then update.
        /// For example, refreshOnClose true with a redirect of "/x" gives {"refreshOnClose":true};
        /// refreshOnClose false with no redirect and no update targets gives {}.
        /// </summary>
        internal static string Build(bool? refreshOnClose, string redirectToOnClose, PartialRenderDirective updateOnClose)
        {
            var options = new Dictionary<string, object>();
            if (refreshOnClose == true)
                options["refreshOnClose"] = true;
            else if (!string.IsNullOrEmpty(redirectToOnClose))
                options["redirectToOnClose"] = redirectToOnClose;
            else if (updateOnClose?.HasTargets == true)
                options["updateOnClose"] = updateOnClose.GetTargetIds();
            return JsonConvert.SerializeObject(options);
        }
        /// <summary>
        /// Null sizes are left out; for example, width 600 with no height gives {"width":600}.
        /// </summary>
        internal static string Dialog(int? width, int? height) => JsonConvert.SerializeObject(new { width, height }, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
    }

    /// <summary>A button that opens its href in a modal window.</summary>
    public class OpenModalButtonLink : ButtonLink
    {
        public OpenModalButtonLink() { }
        public OpenModalButtonLink(string href, params object[] content) : base(href, content) { }

        public int? ModalWidth { get; set; }
        public int? ModalHeight { get; set; }
        public bool? RefreshOnClose { get; set; }
        public string RedirectToOnClose { get; set; }
        public PartialRenderDirective UpdateOnClose { get; set; }

        protected internal override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // Passes the close behaviour and the dialog size to SetModal as two JSON strings.
            AhControls.SetModal(this, ModalOptions.Build(this.RefreshOnClose, this.RedirectToOnClose, this.UpdateOnClose), ModalOptions.Dialog(this.ModalWidth, this.ModalHeight));
            base.WriteHtml(writer);
        }
    }

    /// <summary>A button that runs a server action (an AJAX method) after asking for confirmation, then refreshes, redirects or updates the page.</summary>
    public class ActionButtonLink : ButtonLink
    {
        public ActionButtonLink() { }
        public ActionButtonLink(ActionHandlerDirective actionHandler, params object[] content) : base("#", content) => this.ActionHandler = actionHandler;

        public ActionHandlerDirective ActionHandler { get; set; }
        public string ConfirmationMessage { get; set; }
        public bool? RefreshOnClose { get; set; }
        public string RedirectToOnClose { get; set; }
        public PartialRenderDirective UpdateOnClose { get; set; }

        protected internal override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // When RefreshOnClose is not set, the link refreshes only if there is no redirect and
            // no update with targets. For example, RedirectToOnClose "/list" makes refresh false,
            // so ModalOptions writes the redirect instead.
            this.Attributes["onclick"] = ActionHandlerDirective.Script(this.ActionHandler, this.ConfirmationMessage, this.RefreshOnClose ?? (this.RedirectToOnClose == null && this.UpdateOnClose?.HasTargets != true), this.RedirectToOnClose, this.UpdateOnClose);
            base.WriteHtml(writer);
        }
    }

    /// <summary>A link that opens in a new browser window, shown as a button.</summary>
    public class PopupButtonLink : ButtonLink
    {
        public PopupButtonLink() { }
        public PopupButtonLink(string href, params object[] content) : base(href, content) { }

        protected internal override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // The page opens in a new 900 by 700 window, and returning false stops the link from
            // also navigating in the current one.
            this.Attributes["onclick"] = "window.open(this.href, '_blank', 'width=900,height=700,scrollbars=yes,resizable=yes'); return false;";
            base.WriteHtml(writer);
        }
    }

    /// <summary>Buttons placed at the left of an <see cref="Layout.ActionButtonContainer"/>.</summary>
    public class LeftAlignedButtonContainer : Element
    {
        public LeftAlignedButtonContainer(params object[] content) : base("div", content) => this.Classes.Add("left-aligned");
    }

    /// <summary>A list of choices, each a link with a heading and a description.</summary>
    public class PickList : Element
    {
        public PickList() : base("ul") => this.Classes.Add("item-pick-list");
        /// <summary>
        /// A null sequence adds no items.
        /// </summary>
        public PickList(IEnumerable<PickListItem> items) : this() => this.Items.AddRange(items ?? []);
        public PickList(params PickListItem[] items) : this((IEnumerable<PickListItem>)items) { }

        public List<PickListItem> Items { get; } = [];

        protected internal override void WriteInnerHtml(SlimHtmlTextWriter writer)
        {
            // The items are written before any other child controls.
            foreach (ISimpleControl i in this.Items)
                i.WriteHtml(writer);
            base.WriteInnerHtml(writer);
        }
    }

    public class PickListItem : Element
    {
        /// <summary>
        /// Builds a link holding an optional icon, the heading and an optional description. Href
        /// keeps the target so callers can read it later.
        /// </summary>
        public PickListItem(string href, string heading, string description = null, string iconUrl = null) : base("li")
        {
            this.Href = href;
            var a = new A { Href = href };
            if (iconUrl != null)
                a.Controls.Add(new Img(iconUrl));
            a.Controls.Add(new H3(heading));
            if (description != null)
                a.Controls.Add(new P(description));
            this.Controls.Add(a);
        }

        /// <summary>Where the item leads.</summary>
        public string Href { get; }
    }

    /// <summary>Writes script through a delegate, inside a script tag.</summary>
    public class RenderClientScriptDelegator : ISimpleControl
    {
        private readonly Action<System.IO.TextWriter> render;
        public RenderClientScriptDelegator(Action<System.IO.TextWriter> render) => this.render = render;

        public void WriteHtml(SlimHtmlTextWriter writer)
        {
            // The delegate's output is buffered first, then written inside a single script tag
            // without encoding.
            var w = new System.IO.StringWriter();
            this.render(w);
            writer.Write("<script type=\"text/javascript\">" + w + "</script>");
        }
    }
}

namespace Privobex.Web.Controls
{
    using Privobex.Web.Controls.ButtonLinks;

    /// <summary>Writes script through a delegate, run when the document is ready.</summary>
    public class RenderJQueryDocReadyDelegator : ISimpleControl
    {
        private readonly Action<System.IO.TextWriter> render;
        public RenderJQueryDocReadyDelegator(Action<System.IO.TextWriter> render) => this.render = render;

        public void WriteHtml(SlimHtmlTextWriter writer)
        {
            var w = new System.IO.StringWriter();
            this.render(w);
            // The buffered script is wrapped in $(function(){…}), which is jQuery's document-ready
            // call, so it runs once the page has loaded.
            writer.Write("<script type=\"text/javascript\">$(function(){" + w + "});</script>");
        }
    }

    /// <summary>Writes HTML through a delegate, as the delegate writes it (nothing is encoded).</summary>
    public class RenderDelegator : ISimpleControl
    {
        private readonly Action<System.IO.TextWriter> render;
        public RenderDelegator(Action<System.IO.TextWriter> render) => this.render = render;

        public void WriteHtml(SlimHtmlTextWriter writer)
        {
            // The delegate's output is buffered and then written as it stands.
            var w = new System.IO.StringWriter();
            this.render(w);
            writer.Write(w.ToString());
        }
    }

    /// <summary>A server action: an AJAX method with the arguments to call it with.</summary>
    public sealed class ActionHandlerDirective
    {
        private ActionHandlerDirective(string url) => this.Url = url;

        public string Url { get; }

        /// <summary>Calls <paramref name="method"/> with <paramref name="args"/>, given in the order of its parameters.</summary>
        public static ActionHandlerDirective Create(Delegate method, params object[] args)
        {
            // AhHttpContext and CancellationToken parameters are skipped, so the arguments line up
            // only with the parameters a caller can fill. Zip stops at the shorter list, and null
            // arguments are left out of the query. For example, a method (int id, string name,
            // AhHttpContext ctx) with arguments (5, null) gives the query "id=5" and the URL url +
            // "?id=5".
            var names = method.Method.GetParameters().Where(p => p.ParameterType != typeof(AhHttpContext) && p.ParameterType != typeof(System.Threading.CancellationToken)).Select(p => p.Name).ToArray();
            var query = string.Join("&", names.Zip(args ?? []).Where(a => a.Second != null)
                .Select(a => HttpUtility.UrlEncode(a.First) + "=" + HttpUtility.UrlEncode(HttpArgs.HttpArgumentProvider.ConvertToString(a.Second))));
            var url = Ajax.GetUrl(method);
            // With no arguments left, the bare AJAX URL is used and no "?" is added.
            return new ActionHandlerDirective(query.Length == 0 ? url : url + "?" + query);
        }
        public static ActionHandlerDirective Create<T>(Action<T> method, T arg) => Create((Delegate)method, arg);
        public static ActionHandlerDirective Create<T1, T2>(Action<T1, T2> method, T1 arg1, T2 arg2) => Create((Delegate)method, arg1, arg2);
        /// <summary>
        /// This only forwards to Create; the URL is built the same way as for a synchronous method.
        /// </summary>
        public static ActionHandlerDirective CreateAsync(Delegate method, params object[] args) => Create(method, args);
        public static ActionHandlerDirective CreateAsync<T>(Func<T, Task> method, T arg) => Create((Delegate)method, arg);

        internal static string Script(ActionHandlerDirective handler, string confirmation, bool refresh, string redirect, PartialRenderDirective update)
        {
            // The URL and the confirmation are serialized as JSON, which makes them JavaScript
            // string literals, or null when they are missing. The third argument is the
            // ModalOptions object.
            return $"return AhWeb.Action({JsonConvert.SerializeObject(handler?.Url)}, {JsonConvert.SerializeObject(confirmation)}, {ModalOptions.Build(refresh, redirect, update)});";
        }
    }

    /// <summary>A link that opens its href in a modal window.</summary>
    public class ModalHyperLink : A
    {
        public ModalHyperLink() { }
        public ModalHyperLink(string href, params object[] content) : base(href, content) { }
        public ModalHyperLink(ISimpleControl content) : base((object)content) { }
        public ModalHyperLink(object content) : base(content) { }

        public int? ModalWidth { get; set; }
        public int? ModalHeight { get; set; }
        public bool? RefreshOnClose { get; set; }
        public PartialRenderDirective UpdateOnClose { get; set; }

        protected internal override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // A hyperlink cannot redirect on close, so only refresh and update are passed to
            // SetModal.
            AhControls.SetModal(this, ModalOptions.Build(this.RefreshOnClose, null, this.UpdateOnClose), ModalOptions.Dialog(this.ModalWidth, this.ModalHeight));
            base.WriteHtml(writer);
        }
    }

    /// <summary>A link that runs a server action, then refreshes or updates the page.</summary>
    public class ActionHyperLink : A
    {
        public ActionHyperLink() { }
        public ActionHyperLink(ActionHandlerDirective actionHandler, params object[] content) : base("#", content) => this.ActionHandler = actionHandler;

        public ActionHandlerDirective ActionHandler { get; set; }
        public string ConfirmationMessage { get; set; }
        public bool? RefreshOnClose { get; set; }
        public PartialRenderDirective UpdateOnClose { get; set; }

        protected internal override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // Because ?? binds looser than !=, refresh is RefreshOnClose when that is set;
            // otherwise refresh happens whenever there is no update with targets.
            this.Attributes["onclick"] = ActionHandlerDirective.Script(this.ActionHandler, this.ConfirmationMessage, this.RefreshOnClose ?? this.UpdateOnClose?.HasTargets != true, null, this.UpdateOnClose);
            base.WriteHtml(writer);
        }
    }
}
