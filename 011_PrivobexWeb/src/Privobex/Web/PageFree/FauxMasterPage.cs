/*
 * Page layouts that write a page's whole HTML document around its content. Each Render calls
 * WriteHead first, which opens html, head, body and the page's form, and WriteEnd last, which
 * closes form, body and html. Everything written in between therefore lands inside the posted
 * form. The standard layout adds navigation, notifications and a footer around WriteMain, while
 * the bare layouts write only the main content under a chosen body class.
 */
using System.Linq;
using Privobex.Web.Controls;

namespace Privobex.Web.PageFree
{
    /// <summary>The layout that a page's content is written into.</summary>
    public abstract class FauxMasterPage
    {
        /// <summary>
        /// Must write a complete document; the helpers below leave the form, body and html open
        /// until WriteEnd.
        /// </summary>
        protected internal abstract void Render(SimplePageBase page, SlimHtmlTextWriter writer);

        protected static void WriteHead(SimplePageBase page, SlimHtmlTextWriter writer, string bodyClass)
        {
            writer.Write("<!DOCTYPE html>");
            writer.WriteStartTag("html");
            writer.WriteAttribute("lang", page.Language);
            writer.Write("<head><meta charset=\"utf-8\" />");
            writer.WriteStartTag("title");
            writer.WriteEncodedText(page.Title);
            writer.WriteEndTag();
            // Client resources come before other head content, in the order the page included
            // them, dependencies first.
            foreach (var r in page.IncludedClientResources)
                r.WriteHtml(writer);
            foreach (var c in page.HeadContent)
                c.WriteHtml(writer);
            writer.Write("</head>");
            writer.WriteStartTag("body");
            writer.WriteClassAttribute(bodyClass, page.IsDarkModeEnabled ? "dark-mode" : null);
            // A page marked modal without a ModalPageAttribute, for example by setting IsModal,
            // gets no size attribute.
            if (page.IsModal && System.Attribute.GetCustomAttribute(page.GetType(), typeof(ModalPageAttribute), true) is ModalPageAttribute modal)
                writer.WriteAttribute("data-ah-modal-size", modal.ToClientSize());
            // The form is opened last so every control written afterwards is posted back.
            page.WriteFormStart(writer);
        }

        protected static void WriteMain(SimplePageBase page, SlimHtmlTextWriter writer)
        {
            writer.Write("<main id=\"ah-main\">");
            // The title is written both in the head and as an h1 here, but the h1 only when it is
            // non-empty.
            if (!string.IsNullOrEmpty(page.Title))
            {
                writer.WriteStartTag("h1");
                writer.WriteEncodedText(page.Title);
                writer.WriteEndTag();
            }
            foreach (var c in page.MainContent)
                c.WriteHtml(writer);
            writer.Write("</main>");
        }

        /// <summary>
        /// Closes what WriteHead opened, in reverse order.
        /// </summary>
        protected static void WriteEnd(SlimHtmlTextWriter writer) => writer.Write("</form></body></html>");
    }

    public static class FauxMasterPages
    {
        /// <summary>Navigation, notifications, the content, and a footer with the version and the user.</summary>
        public static FauxMasterPage StandardPage { get; } = new Standard();
        /// <summary>The content alone, for a page in a modal window.</summary>
        public static FauxMasterPage ModalPage { get; } = new Bare("ah-modal");
        /// <summary>The content alone, for a page in its own browser window.</summary>
        public static FauxMasterPage PopupWindowPage { get; } = new Bare("ah-popup");

        private sealed class Standard : FauxMasterPage
        {
            protected internal override void Render(SimplePageBase page, SlimHtmlTextWriter writer)
            {
                WriteHead(page, writer, "ah-page");
                // Bars a page does not supply (null) are simply omitted.
                page.GetNavigationBar()?.WriteHtml(writer);
                page.GetNotificationBar()?.WriteHtml(writer);
                WriteMain(page, writer);
                writer.Write("<footer id=\"ah-footer\">");
                writer.WriteEncodedText(page.ProductVersionText);
                page.GetCurrentUserControl()?.WriteHtml(writer);
                writer.Write("</footer>");
                WriteEnd(writer);
            }
        }

        /// <summary>
        /// The body class tells the two bare layouts apart: "ah-modal" or "ah-popup".
        /// </summary>
        private sealed class Bare(string bodyClass) : FauxMasterPage
        {
            protected internal override void Render(SimplePageBase page, SlimHtmlTextWriter writer)
            {
                WriteHead(page, writer, bodyClass);
                WriteMain(page, writer);
                WriteEnd(writer);
            }
        }
    }
}
