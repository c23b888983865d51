using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Privobex.Web.Handlers;

namespace Privobex.Web.ClientResources
{
    /// <summary>
    /// A script or stylesheet that a page or control needs, with the resources it needs first.
    /// One given with an assembly is a file embedded in that assembly, served at its path.
    /// A plain ClientResource is such a file that a control reads (a template), with no tag of its own.
    /// </summary>
    public class ClientResource : IEquatable<ClientResource>
    {
        public ClientResource(Assembly assembly, string path) : this(assembly, path, null) { }

        protected ClientResource(Assembly assembly, string url, ClientResource[] dependencies)
        {
            this.Assembly = assembly;
            ArgumentNullException.ThrowIfNull(url);
            // "~/x" is the application's own path "/x"
            this.Url = url.StartsWith("~/", StringComparison.Ordinal) ? url[1..] : url;
            this.Dependencies = dependencies ?? [];
        }

        public Assembly Assembly { get; }
        public string Url { get; }
        public IReadOnlyList<ClientResource> Dependencies { get; }

        /// <summary>The embedded file's content, or null when it is not embedded (or missing).</summary>
        public Stream Open(ClientResourceManager manager = null) => this.Assembly == null ? null : AhStaticResourceHandler.Open(this.Assembly, this.Url);

        internal virtual void WriteHtml(SlimHtmlTextWriter writer) { }

        public bool Equals(ClientResource other) => other != null && other.GetType() == this.GetType() && string.Equals(other.Url, this.Url, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => this.Equals(obj as ClientResource);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Url);
        public override string ToString() => this.Url;
    }

    /// <summary>Where a page's own files are embedded: the assembly of the page.</summary>
    public sealed class ClientResourceContext(Assembly assembly)
    {
        public Assembly Assembly { get; } = assembly;
    }

    /// <summary>The resources that a page includes, in the order they are written.</summary>
    public sealed class ClientResourceManager
    {
        internal ClientResourceManager(IReadOnlyList<ClientResource> resources) => this.Resources = resources;
        public IReadOnlyList<ClientResource> Resources { get; }
    }

    public sealed class JavascriptResource : ClientResource
    {
        public JavascriptResource(string url, params ClientResource[] dependencies) : base(null, url, dependencies) { }
        public JavascriptResource(Assembly assembly, string path, params ClientResource[] dependencies) : base(assembly, path, dependencies) { }
        public JavascriptResource(string path, ClientResourceContext context) : base(context?.Assembly, path, null) { }

        internal override void WriteHtml(SlimHtmlTextWriter writer)
        {
            writer.WriteStartTag("script");
            writer.WriteAttribute("src", this.Url);
            writer.WriteEndTag();
        }
    }

    public sealed class StylesheetResource : ClientResource
    {
        public StylesheetResource(string url, params ClientResource[] dependencies) : base(null, url, dependencies) { }
        public StylesheetResource(Assembly assembly, string path, params ClientResource[] dependencies) : base(assembly, path, dependencies) { }
        public StylesheetResource(string path, ClientResourceContext context) : base(context?.Assembly, path, null) { }

        internal override void WriteHtml(SlimHtmlTextWriter writer)
        {
            writer.WriteStartTag("link");
            writer.WriteAttribute("rel", "stylesheet");
            writer.WriteAttribute("href", this.Url);
            writer.WriteEndTag();
        }
    }

    /// <summary>
    /// The client libraries (from the npm registry at build time) and the framework's own script.
    /// </summary>
    public static class PrivobexLibCR
    {
        private static readonly Assembly assembly = typeof(PrivobexLibCR).Assembly;
        internal const string Root = "/Resources/PrivobexLib/";

        public static ClientResource jquery { get; } = new JavascriptResource(assembly, Root + "jquery/jquery.min.js");
        /// <summary>The framework's script (postbacks, modal windows, AJAX calls, show/hide) and stylesheet.</summary>
        public static ClientResource AH { get; } = new JavascriptResource(assembly, Root + "ah.js", jquery, new StylesheetResource(assembly, Root + "ah.css"));
        public static ClientResource jquery_timepicker { get; } = new JavascriptResource(assembly, Root + "timepicker/jquery.timepicker.min.js", jquery, new StylesheetResource(assembly, Root + "timepicker/jquery.timepicker.min.css"));
        public static ClientResource select2 { get; } = new JavascriptResource(assembly, Root + "select2/select2.full.min.js", jquery, new StylesheetResource(assembly, Root + "select2/select2.min.css"));
    }

    public static class PrivobexLibWebCR
    {
        private static readonly Assembly assembly = typeof(PrivobexLibWebCR).Assembly;

        public static ClientResource jquery => PrivobexLibCR.jquery;
        public static ClientResource AH => PrivobexLibCR.AH;
        public static ClientResource select2 => PrivobexLibCR.select2;
        public static ClientResource jqui_core { get; } = new JavascriptResource(assembly, PrivobexLibCR.Root + "jquery-ui/jquery-ui.min.js", PrivobexLibCR.jquery, new StylesheetResource(assembly, PrivobexLibCR.Root + "jquery-ui/jquery-ui.min.css"));
        public static ClientResource jqui => jqui_core;
        public static ClientResource knockout { get; } = new JavascriptResource(assembly, PrivobexLibCR.Root + "knockout/knockout.js");
        public static ClientResource knockout_mapping { get; } = new JavascriptResource(assembly, PrivobexLibCR.Root + "knockout/knockout.mapping.js", knockout);
        /// <summary>Modal windows and action links are the framework script's own.</summary>
        public static ClientResource inedojq_frameddialog => PrivobexLibCR.AH;
        public static ClientResource inedojq_actionhyperlink => PrivobexLibCR.AH;
        public static ClientResource knockout_modal { get; } = new JavascriptResource(assembly, PrivobexLibCR.Root + "ah.js", knockout, PrivobexLibCR.AH);
        public static ClientResource ah_kodragdrop => knockout_modal;
    }
}
