using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Privobex.Web.ClientResources;
using Privobex.Web.PageFree;

namespace Privobex.Web.Controls
{
    public interface ISimpleControl
    {
        void WriteHtml(SlimHtmlTextWriter writer);
    }

    /// <summary>
    /// A control with child controls. Initialization and the step before writing run down the tree
    /// through <see cref="InitializeAsync"/> and <see cref="BeforeWriteHtmlAsync"/>.
    /// </summary>
    public class SimplePageControl : ISimpleControl, IEnumerable<ISimpleControl>
    {
        public SimplePageControl()
        {
        }
        public SimplePageControl(object content) => this.Controls.Add(content);
        public SimplePageControl(params object[] content) => this.Controls.Add(content);

        public SimpleControlCollection Controls { get; } = new();

        /// <summary>Adds child controls (also what a collection initializer calls); gives the control back, so a control is made and filled in one expression.</summary>
        public SimplePageControl Add(params object[] content)
        {
            this.Controls.Add(content);
            return this;
        }
        public IEnumerator<ISimpleControl> GetEnumerator() => this.Controls.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
        public bool Visible { get; set; } = true;
        public SimplePageBase Page { get; internal set; }

        protected internal virtual async Task InitializeAsync()
        {
            foreach (var c in this.Controls.ToArray())
            {
                this.Page?.RegisterControl(c);
                if (c is SimplePageControl s)
                {
                    s.Page = this.Page;
                    await s.InitializeAsync().ConfigureAwait(false);
                }
            }
        }

        protected internal virtual async Task BeforeWriteHtmlAsync()
        {
            foreach (var c in this.Controls.ToArray())
            {
                if (c is SimplePageControl s && s.Visible)
                {
                    s.Page ??= this.Page;
                    await s.BeforeWriteHtmlAsync().ConfigureAwait(false);
                }
            }
        }

        protected internal virtual IEnumerable<ClientResource> GetClientResources() => [];

        internal IEnumerable<ClientResource> GetAllClientResources()
        {
            if (!this.Visible)
                yield break;
            foreach (var r in this.GetClientResources() ?? [])
                yield return r;
            foreach (var c in this.Controls.OfType<SimplePageControl>())
            {
                foreach (var r in c.GetAllClientResources())
                    yield return r;
            }
        }

        /// <summary>Writes the child controls; a hidden control writes nothing.</summary>
        protected internal virtual void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible)
                return;
            foreach (var c in this.Controls)
                c.WriteHtml(writer);
        }

        void ISimpleControl.WriteHtml(SlimHtmlTextWriter writer) => this.WriteHtml(writer);

        /// <summary>The stylesheet beside the caller's source file (<c>X.cs.css</c>).</summary>
        protected ClientResource GetSideBySideStyleSheetResource([CallerFilePath] string sourceFile = null) => new StylesheetResource(this.GetType().Assembly, SideBySidePath(sourceFile, ".css"));
        protected ClientResource GetSideBySideDarkModeStyleSheetResource([CallerFilePath] string sourceFile = null) => new StylesheetResource(this.GetType().Assembly, SideBySidePath(sourceFile, ".DarkMode.css"));
        protected ClientResource GetSideBySideJavaScriptResource([CallerFilePath] string sourceFile = null) => new JavascriptResource(this.GetType().Assembly, SideBySidePath(sourceFile, ".js"), PrivobexLibCR.jquery);

        /// <summary>The resource path of a file beside a source file: the path below its project's src folder, with the suffix.</summary>
        public static string SideBySidePath(string sourceFile, string suffix)
        {
            var path = (sourceFile ?? string.Empty).Replace('\\', '/');
            int src = path.LastIndexOf("/src/", StringComparison.Ordinal);
            return (src >= 0 ? path.Substring(src + 4) : "/" + System.IO.Path.GetFileName(path)) + suffix;
        }

        public override string ToString()
        {
            var w = new System.IO.StringWriter();
            this.WriteHtml(new SlimHtmlTextWriter(w));
            return w.ToString();
        }
    }

    /// <summary>
    /// Child controls. Anything can be added: controls as they are, strings as encoded text, sequences item by item; nulls are skipped.
    /// </summary>
    public sealed class SimpleControlCollection : Collection<ISimpleControl>
    {
        public void Add(params object[] content) => this.AddObject(content);

        public void AddRange(IEnumerable content) => this.AddObject(content);
        public void AddRange(params object[] content) => this.AddObject(content);

        public void AddLiteral(string html, bool encode = false) => this.Add(new LiteralHtml(html, encode));

        protected override void InsertItem(int index, ISimpleControl item)
        {
            if (item != null)
                base.InsertItem(index, item);
        }

        private void AddObject(object content)
        {
            switch (content)
            {
                case null:
                    break;
                case ISimpleControl c:
                    base.Add(c);
                    break;
                case string s:
                    base.Add(new LiteralHtml(s, true));
                    break;
                case IEnumerable e:
                    foreach (var o in e)
                        this.AddObject(o);
                    break;
                default:
                    base.Add(new LiteralHtml(Convert.ToString(content, System.Globalization.CultureInfo.CurrentCulture), true));
                    break;
            }
        }
    }

    /// <summary>HTML attributes by name; a null value removes the attribute.</summary>
    public sealed class AttributeCollection : IEnumerable<KeyValuePair<string, string>>
    {
        private readonly List<KeyValuePair<string, string>> items = [];

        public string this[string name]
        {
            get => this.items.FirstOrDefault(i => string.Equals(i.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
            set
            {
                int index = this.items.FindIndex(i => string.Equals(i.Key, name, StringComparison.OrdinalIgnoreCase));
                if (value == null)
                {
                    if (index >= 0)
                        this.items.RemoveAt(index);
                }
                else if (index >= 0)
                {
                    this.items[index] = new(this.items[index].Key, value);
                }
                else
                {
                    this.items.Add(new(name, value));
                }
            }
        }

        public int Count => this.items.Count;
        public void Add(string name, string value) => this[name] = value;
        public void Remove(string name) => this[name] = null;
        public bool ContainsKey(string name) => this[name] != null;
        public void Clear() => this.items.Clear();

        internal AttributeCollection Clone()
        {
            var c = new AttributeCollection();
            c.items.AddRange(this.items);
            return c;
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => this.items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }

    public sealed class AttributeMungeEventArgs : EventArgs
    {
        public AttributeMungeEventArgs(AttributeCollection attributes) => this.Attributes = attributes;
        /// <summary>The attributes about to be written; changes apply to this rendering only.</summary>
        public AttributeCollection Attributes { get; }
    }

    /// <summary>HTML or text written as it is given (text encoded when asked).</summary>
    public sealed class LiteralHtml : ISimpleControl
    {
        public LiteralHtml()
        {
        }
        /// <summary>The text, written as HTML unless <paramref name="isEncoded"/> asks for it to be encoded; <paramref name="preserveWhiteSpace"/> keeps its spaces and line breaks.</summary>
        public LiteralHtml(string text, bool isEncoded = false, bool preserveWhiteSpace = false)
        {
            this.Text = text;
            this.Encode = isEncoded;
            this.PreserveWhiteSpace = preserveWhiteSpace;
        }

        public static implicit operator LiteralHtml(string html) => new(html);

        public string Text { get; set; }
        public bool Encode { get; set; }
        public bool PreserveWhiteSpace { get; set; }
        public bool Visible { get; set; } = true;

        public void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible || this.Text == null)
                return;
            if (this.PreserveWhiteSpace)
                writer.Write("<span style=\"white-space:pre-wrap\">");
            if (this.Encode)
                writer.WriteEncodedText(this.Text);
            else
                writer.Write(this.Text);
            if (this.PreserveWhiteSpace)
                writer.Write("</span>");
        }
    }

    /// <summary>
    /// A control that is one HTML element.
    /// </summary>
    public interface IHtmlElement : ISimpleControl
    {
    }

    /// <summary>
    /// An HTML element with attributes, classes and child controls.
    /// </summary>
    public class Element : SimplePageControl, IMandatoryClientIdPolicyContainer, IHtmlElement
    {
        private string id;

        public Element(string tagName) => this.TagName = tagName;
        public Element(string tagName, object content) : base(content) => this.TagName = tagName;
        public Element(string tagName, params object[] content) : base(content) => this.TagName = tagName;

        public string TagName { get; }
        public AttributeCollection Attributes { get; } = new();
        public List<string> Classes { get; } = [];
        /// <summary>The show/hide directives added to the element: a <see cref="Hideable"/>, or any element given one in its collection initializer.</summary>
        internal List<Hideable.HideableDirective> Directives { get; } = [];

        public Element Add(params Hideable.HideableDirective[] directives)
        {
            this.Directives.AddRange(directives.Select(d => d ?? throw new ArgumentNullException(nameof(directives))));
            return this;
        }

        /// <summary>The element's ID; reading it gives the element one, and then it is written.</summary>
        public string ID
        {
            get => this.id ??= SimplePageBase.NextControlId();
            set => this.id = value;
        }
        /// <summary>When set, the ID is written even if nothing read it.</summary>
        public bool IsIdRequired { get; set; }
        bool? IMandatoryClientIdPolicyContainer.IsIdRequired => this.IsIdRequired;
        internal bool HasId => this.id != null;

        public string Class
        {
            get => this.Classes.Count == 0 ? null : string.Join(" ", this.Classes);
            set
            {
                this.Classes.Clear();
                if (!string.IsNullOrWhiteSpace(value))
                    this.Classes.AddRange(value.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            }
        }
        public string Style
        {
            get => this.Attributes["style"];
            set => this.Attributes["style"] = value;
        }
        public string Title
        {
            get => this.Attributes["title"];
            set => this.Attributes["title"] = value;
        }

        /// <summary>The element's text; setting it replaces the child controls with the encoded text.</summary>
        public string InnerText
        {
            get => this.Controls.Count == 0 ? null : string.Concat(this.Controls.OfType<LiteralHtml>().Where(l => l.Encode).Select(l => l.Text));
            set
            {
                this.Controls.Clear();
                if (value != null)
                    this.Controls.Add(new LiteralHtml(value, true));
            }
        }
        /// <summary>The element's HTML; setting it replaces the child controls with the markup.</summary>
        public string InnerHtml
        {
            get => string.Concat(this.Controls.OfType<LiteralHtml>().Select(l => l.Text));
            set
            {
                this.Controls.Clear();
                if (value != null)
                    this.Controls.Add(new LiteralHtml(value, false));
            }
        }

        /// <summary>Raised while writing, with a copy of the attributes that a handler may change.</summary>
        public event EventHandler<AttributeMungeEventArgs> AttributeMunge;

        protected internal override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible)
                return;

            var attributes = this.Attributes.Clone();
            if (this.IsIdRequired || this.HasId)
                attributes["id"] = this.ID;
            if (this.Classes.Count > 0)
                attributes["class"] = string.Join(" ", this.Classes.Distinct());
            var shown = this.Directives.Where(d => !d.NotRequired).ToList();
            if (shown.Count > 0)
            {
                attributes["data-ah-conditions"] = JsonConvert.SerializeObject(shown.Select(c => new { id = c.Control.ID, show = c.Show, values = c.Values, @checked = c.Checked }),
                    new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            }
            this.AttributeMunge?.Invoke(this, new AttributeMungeEventArgs(attributes));
            if (!this.Visible)
                return;

            writer.WriteStartTag(this.TagName);
            writer.WriteAttributes(attributes);
            this.WriteInnerHtml(writer);
            writer.WriteEndTag();
        }

        protected internal virtual void WriteInnerHtml(SlimHtmlTextWriter writer)
        {
            foreach (var c in this.Controls)
                c.WriteHtml(writer);
        }
    }

    public static class AhControls
    {
        public static void Add(SimpleControlCollection controls, params object[] content) => controls.Add(content);
        public static void AddRange(SimpleControlCollection controls, IEnumerable content) => controls.AddRange(content);
        public static void Add(ICollection<ISimpleControl> controls, params object[] content)
        {
            var added = new SimpleControlCollection();
            added.Add(content);
            foreach (var c in added)
                controls.Add(c);
        }

        /// <summary>The link opens its href in a modal window; on close the page stays as it is.</summary>
        public static TElement ToModalLink<TElement>(this TElement element) where TElement : Element => element.ToModalLink(false);
        /// <summary>The link opens its href in a modal window; on close the page reloads when <paramref name="refreshOnClose"/>.</summary>
        public static TElement ToModalLink<TElement>(this TElement element, bool refreshOnClose) where TElement : Element
            => SetModal(element, refreshOnClose ? "{\"refreshOnClose\":true}" : "{}");
        /// <summary>The link opens its href in a modal window; on close the page goes to <paramref name="redirectToOnClose"/>.</summary>
        public static TElement ToModalLink<TElement>(this TElement element, string redirectToOnClose) where TElement : Element
            => SetModal(element, ButtonLinks.ModalOptions.Build(null, redirectToOnClose, null));
        /// <summary>The link opens its href in a modal window; on close the given elements are rendered again.</summary>
        public static TElement ToModalLink<TElement>(this TElement element, params Element[] updateOnClose) where TElement : Element
            => element.ToModalLink(new PartialRenderDirective(updateOnClose));
        public static TElement ToModalLink<TElement>(this TElement element, PartialRenderDirective updateOnClose) where TElement : Element
            => SetModal(element, updateOnClose?.HasTargets == true ? "{\"updateOnClose\":" + Newtonsoft.Json.JsonConvert.SerializeObject(updateOnClose.GetTargetIds()) + "}" : "{}");

        public static TElement WithClass<TElement>(this TElement element, string cssClass) where TElement : Element => element.AddClass(cssClass);
        public static TElement AddClasses<TElement>(this TElement element, params string[] cssClasses) where TElement : Element
        {
            element.Classes.AddRange(cssClasses);
            return element;
        }
        public static TElement WithStyle<TElement>(this TElement element, string style) where TElement : Element
        {
            element.Style = style;
            return element;
        }
        public static TElement WithAttribute<TElement>(this TElement element, string name, string value) where TElement : Element
        {
            element.Attributes[name] = value;
            return element;
        }
        public static TElement AddAttributes<TElement>(this TElement element, Dictionary<string, string> attributes) where TElement : Element
        {
            foreach (var a in attributes)
                element.Attributes[a.Key] = a.Value;
            return element;
        }
        /// <summary>The link opens in a new browser window.</summary>
        public static TElement ToPopUpLink<TElement>(this TElement element) where TElement : Element
        {
            element.Attributes["onclick"] = "window.open(this.href, '_blank', 'width=900,height=700,scrollbars=yes,resizable=yes'); return false;";
            return element;
        }
        /// <summary>The link, showing <paramref name="text"/>, opens in a new browser window.</summary>
        public static TElement ToPopUpLink<TElement>(this TElement element, string text) where TElement : Element
        {
            element.InnerText = text;
            return element.ToPopUpLink();
        }
        /// <summary>The link opens in a new browser window; with <paramref name="closeModal"/>, the modal window it is in closes as it opens.</summary>
        public static TElement ToPopUpLink<TElement>(this TElement element, bool closeModal) where TElement : Element
        {
            element.ToPopUpLink();
            if (closeModal)
                element.Attributes["onclick"] = element.Attributes["onclick"].Replace(" return false;", " AhModal.Close(); return false;");
            return element;
        }

        /// <summary>Runs the action on the control and returns it.</summary>
        public static TControl ApplyTo<TControl>(this TControl control, Action<TControl> action) where TControl : ISimpleControl
        {
            action(control);
            return control;
        }

        /// <summary>Adds a CSS class to the element and returns it.</summary>
        public static TElement AddClass<TElement>(this TElement element, string cssClass) where TElement : Element
        {
            element.Classes.Add(cssClass);
            return element;
        }

        internal static TElement SetModal<TElement>(TElement element, string modalOptions, string dialogOptions = "{}") where TElement : Element
        {
            element.Attributes["onclick"] = $"return AhModal.Create(this.href || this.getAttribute('data-href'), {modalOptions}, {dialogOptions});";
            return element;
        }
    }

    /// <summary>The elements to render again (by ID) after an action, such as a modal closing.</summary>
    public sealed class PartialRenderDirective
    {
        private readonly Element[] targets;

        public PartialRenderDirective(params Element[] targets)
        {
            this.targets = (targets ?? []).Where(t => t != null).ToArray();
            foreach (var t in this.targets)
                t.IsIdRequired = true;
        }

        public bool HasTargets => this.targets.Length > 0;
        public IEnumerable<string> GetTargetIds() => this.targets.Select(t => t.ID);

        public static implicit operator PartialRenderDirective(Element element) => new(element);
    }
}
