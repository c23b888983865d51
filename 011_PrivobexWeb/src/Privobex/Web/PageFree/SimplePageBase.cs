using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.HttpArgs;
using Privobex.Web.Security;

namespace Privobex.Web.PageFree
{
    /// <summary>
    /// A page: builds its control tree, reads a postback into it (posted values, then the pressed button's click after
    /// validation) and writes the tree as HTML inside its <see cref="FauxMasterPage"/>.
    /// </summary>
    public abstract class SimplePageBase : IHttpAsyncHandler
    {
        internal const string EventTargetField = "__AhEventTarget";
        internal const string EventNameField = "__AhEventName";
        internal const string EventArgumentField = "__AhEventArgument";
        internal const string PartialRenderHeader = "X-Ah-Partial-Render";
        private static int globalControlId;

        private readonly List<ClientResource> clientResources = [];
        private readonly List<ISimplePostControl> postControls = [];
        private readonly List<ISimplePostProcessor> postProcessors = [];
        private readonly List<IValidatingControl> validatingControls = [];
        private readonly List<ValidationResults> validationResults = [];
        private string closeModalScript;

        protected SimplePageBase()
        {
            this.Title = this.GetType().GetCustomAttribute<PageTitleAttribute>(true)?.Title;
            this.IsModal = this.GetType().IsDefined(typeof(ModalPageAttribute), true);
        }

        public AhHttpContext Context { get; private set; }
        public string Title { get; set; }
        public virtual bool IsModal { get; set; }
        public SimpleControlCollection MainContent { get; } = new();
        public SimpleControlCollection HeadContent { get; } = new();
        public bool IsPostBack => string.Equals(this.Context?.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase);
        /// <summary>False after a postback whose validation failed.</summary>
        public bool IsValid => this.validationResults.All(r => r.IsValid);
        public IEnumerable<ValidationResults> ValidationResults => this.validationResults;

        public virtual bool IsDarkModeEnabled => false;
        protected virtual string PageLanguage => "en";
        protected virtual FauxMasterPage FauxMasterPage => this.IsModal ? FauxMasterPages.ModalPage : FauxMasterPages.StandardPage;
        internal FauxMasterPage MasterPage => this.FauxMasterPage;
        internal string Language => this.PageLanguage;
        internal IReadOnlyList<ClientResource> IncludedClientResources => this.clientResources;

        public static KeyValuePair<string, object> Arg(string name, object value) => new(name, value);
        /// <summary>The URL of a page or handler with the arguments in its query string (see <see cref="HttpArgumentProvider.BuildUrl{THandler}"/>).</summary>
        protected static string BuildUrl<THandler>(params KeyValuePair<string, object>[] args) => HttpArgumentProvider.BuildUrl<THandler>(args);

        /// <summary>True when the client asked only for parts of the page to be rendered again.</summary>
        public bool IsPartialRender() => this.Context?.Request.Headers.ContainsKey(PartialRenderHeader) == true;

        public virtual ISimpleControl GetNavigationBar() => null;
        public virtual ISimpleControl GetNotificationBar() => null;
        public virtual ISimpleControl GetCurrentUserControl() => null;
        protected virtual string GetProductVersionText() => this.GetType().Assembly.GetName().Version?.ToString();
        internal string ProductVersionText => this.GetProductVersionText();

        /// <summary>Adds a resource (and, before it, those it needs) to the page's head, once.</summary>
        public void IncludeClientResource(ClientResource resource)
        {
            if (resource == null || this.clientResources.Contains(resource))
                return;
            foreach (var d in resource.Dependencies)
                this.IncludeClientResource(d);
            if (!this.clientResources.Contains(resource))
                this.clientResources.Add(resource);
        }

        public void IncludeClientResources(params ClientResource[] resources)
        {
            foreach (var resource in resources ?? [])
                this.IncludeClientResource(resource);
        }
        public void IncludeClientResources(IEnumerable<ClientResource> resources) => this.IncludeClientResources(resources?.ToArray());

        /// <summary>Adds the page assembly's resource at the path as a resource of that kind (a stylesheet or script).</summary>
        public void IncludeClientResource<TResource>(string path) where TResource : ClientResource =>
            this.IncludeClientResource((TResource)Activator.CreateInstance(typeof(TResource), "/" + path.TrimStart('/'), new ClientResourceContext(this.GetType().Assembly)));

        /// <summary>Adds a stylesheet (a URL ending in .css) or script by its URL.</summary>
        public void IncludeClientResource(string url) => this.IncludeClientResource(url.EndsWith(".css", StringComparison.OrdinalIgnoreCase) ? new StylesheetResource(url) : new JavascriptResource(url));

        protected virtual void IncludePageClientResources() => this.IncludeClientResource(PrivobexLibCR.AH);

        /// <summary>Adds the stylesheet and script beside the page's source (<c>X.cs.css</c>, <c>X.cs.js</c>) where its assembly has them.</summary>
        protected virtual void AddSideBySideResources()
        {
            var assembly = this.GetType().Assembly;
            var name = "/" + this.GetType().Name + ".cs.";
            foreach (var r in assembly.GetManifestResourceNames().Where(n => n.StartsWith('/') && n.Contains(name, StringComparison.OrdinalIgnoreCase)))
            {
                if (r.EndsWith(".DarkMode.css", StringComparison.OrdinalIgnoreCase))
                {
                    if (this.IsDarkModeEnabled)
                        this.IncludeClientResource(new StylesheetResource(assembly, r));
                }
                else if (r.EndsWith(".css", StringComparison.OrdinalIgnoreCase))
                    this.IncludeClientResource(new StylesheetResource(assembly, r));
                else if (r.EndsWith(".js", StringComparison.OrdinalIgnoreCase))
                    this.IncludeClientResource(new JavascriptResource(assembly, r, PrivobexLibCR.AH));
            }
        }

        /// <summary>Initializes the controls of the head and the main content.</summary>
        protected virtual async Task InitializeAsync()
        {
            foreach (var c in this.HeadContent.Concat(this.MainContent).ToArray())
                await this.InitializeControlAsync(c).ConfigureAwait(false);
        }

        /// <summary>Writes the page through its <see cref="FauxMasterPage"/>.</summary>
        protected virtual void Render(SlimHtmlTextWriter writer) => this.FauxMasterPage.Render(this, writer);

        /// <summary>Ends the request with a redirect; the page is not rendered.</summary>
        public void RedirectAndCompleteRequest(string url) => this.Context.Response.Redirect(url);

        /// <summary>Instead of the page, answers a script that closes the modal window and then refreshes, redirects or updates its opener.</summary>
        /// <remarks><paramref name="result"/> goes to the opener with the close (elements to render again when it is a <see cref="PartialRenderDirective"/>).</remarks>
        public void CloseModalWindow(bool refreshParent = false, string redirectTo = null, object result = null)
        {
            var options = new Dictionary<string, object>();
            if (refreshParent)
                options["refresh"] = true;
            if (redirectTo != null)
                options["redirect"] = redirectTo;
            if (result is PartialRenderDirective update)
            {
                if (update.HasTargets)
                    options["update"] = update.GetTargetIds().ToArray();
            }
            else if (result != null)
            {
                options["result"] = result;
            }
            this.closeModalScript = "AhModal.Close(" + JsonConvert.SerializeObject(options) + ");";
        }
        public void CloseModalWindow(string redirectTo) => this.CloseModalWindow(false, redirectTo, null);

        /// <summary>How the page's close buttons close its modal window.</summary>
        public CloseModalOptions CloseModalOptions { get; set; }

        /// <summary>The client resources this page includes.</summary>
        public ClientResourceManager ClientResourceManager => new(this.clientResources);
        /// <summary>The assembly that embeds this page's own scripts and stylesheets.</summary>
        protected ClientResourceContext ClientResourceContext => new(this.GetType().Assembly);

        public virtual async Task ProcessRequestAsync(AhHttpContext context)
        {
            this.Context = context;
            if (this.IsPostBack)
                AntiCsrfContext.ValidatePostBack(context);

            await this.InitializeAsync().ConfigureAwait(false);

            if (this.IsPostBack && !context.Response.IsCompleted)
                await this.ProcessPostBackAsync().ConfigureAwait(false);

            if (context.Response.IsCompleted)
                return;

            context.Response.ContentType = "text/html; charset=utf-8";
            if (this.closeModalScript != null)
            {
                this.WriteCloseModal(new SlimHtmlTextWriter(context.Response.Output));
                return;
            }

            foreach (var c in this.HeadContent.Concat(this.MainContent).OfType<SimplePageControl>().Where(c => c.Visible).ToArray())
            {
                c.Page ??= this;
                await c.BeforeWriteHtmlAsync().ConfigureAwait(false);
            }

            this.IncludePageClientResources();
            this.AddSideBySideResources();
            foreach (var r in this.HeadContent.Concat(this.MainContent).OfType<SimplePageControl>().SelectMany(c => c.GetAllClientResources()).ToArray())
                this.IncludeClientResource(r);

            this.Render(new SlimHtmlTextWriter(context.Response.Output));
        }

        private async Task ProcessPostBackAsync()
        {
            var form = this.Context.Request.Form;
            // Only a control the page shows is in the posted form: one not shown (itself or a container not Visible) keeps its state,
            // and a shown multi-select that posts nothing was emptied, as a shown box that posts nothing was unchecked.
            var shown = Shown(this.HeadContent.Concat(this.MainContent)).ToHashSet<object>();
            foreach (var p in this.postProcessors.Where(shown.Contains))
                p.ProcessPost(form);
            foreach (var c in this.postControls)
            {
                var values = form.GetValues(c.Key) ?? (c is Select2 { AllowMultiple: true } && shown.Contains(c) ? [] : null);
                if (values != null)
                    c.SetValues(values);
            }

            var target = form[EventTargetField];
            if (string.IsNullOrEmpty(target))
                return;
            var processor = this.postControls.FirstOrDefault(c => c.Key == target) as ISimpleEventProcessor;
            if (processor == null)
                return;

            if ((processor as ICausesValidation)?.CausesValidation ?? false)
            {
                foreach (var v in this.validatingControls)
                    this.validationResults.Add(await v.RunValidationAsync().ConfigureAwait(false));
                if (!this.IsValid)
                    return;
            }

            await processor.ProcessEventAsync(form[EventNameField] ?? "click", form[EventArgumentField]).ConfigureAwait(false);
        }

        private static IEnumerable<ISimpleControl> Shown(IEnumerable<ISimpleControl> controls) =>
            controls.SelectMany(c => c is not SimplePageControl s ? [c] : s.Visible ? Shown(s.Controls).Prepend(c) : []);

        internal async Task InitializeControlAsync(ISimpleControl control)
        {
            this.RegisterControl(control);
            if (control is SimplePageControl s)
            {
                s.Page = this;
                await s.InitializeAsync().ConfigureAwait(false);
            }
        }

        /// <summary>Gives the control its ID and posted-value key, and notes what it takes part in on postback.</summary>
        internal void RegisterControl(ISimpleControl control)
        {
            if (control is IMandatoryClientIdPolicyContainer m && m.IsIdRequired == true && m.ID == null)
                m.ID = NextControlId();
            if (control is ISimplePostControl p)
            {
                p.Key ??= (control as IMandatoryClientIdPolicyContainer)?.ID ?? NextControlId();
                this.postControls.Add(p);
            }
            if (control is ISimplePostProcessor pp)
                this.postProcessors.Add(pp);
            if (control is IValidatingControl v)
                this.validatingControls.Add(v);
        }

        /// <summary>A control ID, numbered in the order controls ask for one within the request, so a page built again on postback gets the same IDs.</summary>
        internal static string NextControlId()
        {
            var items = AhHttpContext.Current?.Items;
            if (items == null)
                return "ahc" + Interlocked.Increment(ref globalControlId);
            int n = (items["__AhControlId"] as int? ?? 0) + 1;
            items["__AhControlId"] = n;
            return "ahc" + n;
        }

        private void WriteCloseModal(SlimHtmlTextWriter writer)
        {
            writer.Write("<!DOCTYPE html><html><head>");
            this.IncludeClientResource(PrivobexLibCR.AH);
            foreach (var r in this.clientResources)
                r.WriteHtml(writer);
            writer.Write("</head><body><script type=\"text/javascript\">" + this.closeModalScript + "</script></body></html>");
        }

        internal void WriteFormStart(SlimHtmlTextWriter writer)
        {
            writer.WriteStartTag("form");
            writer.WriteAttribute("id", "ah-form");
            writer.WriteAttribute("method", "post");
            writer.WriteAttribute("action", this.Context?.Request.RawUrl);
            writer.WriteAttribute("enctype", "multipart/form-data");
            foreach (var field in new[] { EventTargetField, EventNameField, EventArgumentField })
                writer.Write($"<input type=\"hidden\" name=\"{field}\" value=\"\" />");
            if (AntiCsrfContext.EnableAntiCsrfTokenValidation && this.Context != null)
                writer.Write($"<input type=\"hidden\" name=\"{AntiCsrfContext.FieldName}\" value=\"{WebUtility.HtmlEncode(AntiCsrfContext.GetToken(this.Context))}\" />");
        }
    }

    public sealed class CloseModalOptions
    {
        /// <summary>The page that opened the modal window reloads when it closes.</summary>
        public bool TriggerRefresh { get; set; }
    }

    /// <summary>A control that can post back without validating the page.</summary>
    internal interface ICausesValidation
    {
        bool CausesValidation { get; }
    }
}
