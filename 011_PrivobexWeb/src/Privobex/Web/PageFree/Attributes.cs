using System;
using System.Text.RegularExpressions;

namespace Privobex.Web.PageFree
{
    /// <summary>The URL path at which the page or handler is served.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class CanonicalUrlAttribute : Attribute
    {
        public CanonicalUrlAttribute(string url) => this.Url = url;
        public string Url { get; }
    }

    /// <summary>An older URL path that redirects to the canonical one, keeping the query string unless told not to.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = true)]
    public sealed class AlternateUrlAttribute : Attribute
    {
        public AlternateUrlAttribute(string url) => this.Url = url;
        public string Url { get; }
        public bool CopyQueryString { get; set; } = true;
        public RedirectType RedirectType { get; set; }
    }

    /// <summary>The HTTP status of a redirect from an alternate URL; with none, the alternate URL serves the handler as the canonical one does.</summary>
    public enum RedirectType
    {
        None = 0,
        MovedPermanently = 301,
        Permanent = 308
    }

    /// <summary>
    /// The handler is served at the paths that its static <c>UrlRegex()</c> matches, and made by its
    /// <see cref="IPageFreeRegexHandler.Create"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class CanonicalRegexUrlAttribute : Attribute
    {
    }

    /// <summary>A handler made for the match of its URL expression.</summary>
    public interface IPageFreeRegexHandler
    {
        static abstract IHttpAsyncHandler Create(Match match);
    }

    /// <summary>
    /// A URL given by an expression (<see cref="FullExpression"/>); the page is also found at <see cref="RootUrl"/> alone.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public abstract class RegexUrlAttribute : Attribute
    {
        public string RootUrl { get; set; }
        public virtual string FullExpression => "^" + Regex.Escape(this.RootUrl ?? string.Empty) + "$";
    }

    /// <summary>The page opens in a modal window (no navigation; it closes with <see cref="SimplePageBase.CloseModalWindow(bool, string, object)"/>).</summary>
    /// <remarks>The sizes are in pixels; 0 leaves the opener's size. The window is <see cref="Width"/> by <see cref="Height"/>
    /// when set, and at least <see cref="MinimumWidth"/> by <see cref="MinimumHeight"/>.</remarks>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ModalPageAttribute : Attribute
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int MinimumWidth { get; set; }
        public int MinimumHeight { get; set; }

        /// <summary>The sizes as the client script reads them from the modal page's body.</summary>
        internal string ToClientSize() => $"{{\"width\":{this.Width},\"height\":{this.Height},\"minWidth\":{this.MinimumWidth},\"minHeight\":{this.MinimumHeight}}}";
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class PageTitleAttribute : Attribute
    {
        public PageTitleAttribute(string title) => this.Title = title;
        public string Title { get; }
    }

    /// <summary>
    /// Marks a partial method that returns the route table of its assembly's pages, built from their attributes
    /// (<see cref="PageFreeHandler2.FromAssembly"/>).
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class GeneratedPageFreeHandlerAttribute : Attribute
    {
    }
}
