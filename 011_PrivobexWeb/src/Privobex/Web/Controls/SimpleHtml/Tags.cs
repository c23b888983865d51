/*
 * One Element subclass per HTML tag, each passing a fixed tag name and optional content to
 * Element. Content goes through SimpleControlCollection, so strings become encoded text, sequences
 * are added item by item and nulls are skipped. The three constructors differ only in how the
 * content is passed. Div adds the only behavior: a Height written into the style attribute for a
 * single write, after which the previous style is restored.
 */
using System.Collections.Generic;
using Privobex.Web;

namespace Privobex.Web.Controls.SimpleHtml
{
    public class Div : Element
    {
        public Div() : base("div") { }
        /// <summary>
        /// A single non-array argument takes this overload. The collection still expands any
        /// sequence it is given, so the result matches the params form.
        /// </summary>
        public Div(object content) : base("div", content) { }
        public Div(params object[] content) : base("div", content) { }

        /// <summary>The height, written into the style.</summary>
        public CssUnit? Height { get; set; }

        /// <summary>
        /// The caller's style is saved first and put back after writing, so the height prefix lasts
        /// for this write only and repeated writes don't stack it.
        /// </summary>
        protected internal override void WriteHtml(SlimHtmlTextWriter writer)
        {
            var style = this.Style;
            // A null or empty height leaves the style untouched. Otherwise 'height:' plus the
            // height's text plus ';' is placed before the existing style, or stands alone when the
            // style is null.
            if (this.Height is { IsEmpty: false } height)
                this.Style = "height:" + height + ";" + style;
            base.WriteHtml(writer);
            this.Style = style;
        }
    }
    public class P : Element
    {
        public P() : base("p") { }
        public P(object content) : base("p", content) { }
        public P(params object[] content) : base("p", content) { }
    }
    /// <summary>
    /// Breadcrumb.Add wraps text in this element when an item has no href.
    /// </summary>
    public class Span : Element
    {
        public Span() : base("span") { }
        public Span(object content) : base("span", content) { }
        public Span(params object[] content) : base("span", content) { }
    }
    public class I : Element
    {
        public I() : base("i") { }
        public I(object content) : base("i", content) { }
        public I(params object[] content) : base("i", content) { }
    }
    public class B : Element
    {
        public B() : base("b") { }
        public B(object content) : base("b", content) { }
        public B(params object[] content) : base("b", content) { }
    }
    public class Em : Element
    {
        public Em() : base("em") { }
        public Em(object content) : base("em", content) { }
        public Em(params object[] content) : base("em", content) { }
    }
    public class Code : Element
    {
        public Code() : base("code") { }
        public Code(object content) : base("code", content) { }
        public Code(params object[] content) : base("code", content) { }
    }
    public class Strong : Element
    {
        public Strong() : base("strong") { }
        public Strong(object content) : base("strong", content) { }
        public Strong(params object[] content) : base("strong", content) { }
    }
    public class Small : Element
    {
        public Small() : base("small") { }
        public Small(object content) : base("small", content) { }
        public Small(params object[] content) : base("small", content) { }
    }
    public class Label : Element
    {
        public Label() : base("label") { }
        public Label(object content) : base("label", content) { }
        public Label(params object[] content) : base("label", content) { }
    }
    public class H1 : Element
    {
        public H1() : base("h1") { }
        public H1(object content) : base("h1", content) { }
        public H1(params object[] content) : base("h1", content) { }
    }
    /// <summary>
    /// TitledContainerHeading wraps a plain heading in this element.
    /// </summary>
    public class H2 : Element
    {
        public H2() : base("h2") { }
        public H2(object content) : base("h2", content) { }
        public H2(params object[] content) : base("h2", content) { }
    }
    public class H3 : Element
    {
        public H3() : base("h3") { }
        public H3(object content) : base("h3", content) { }
        public H3(params object[] content) : base("h3", content) { }
    }
    public class H4 : Element
    {
        public H4() : base("h4") { }
        public H4(object content) : base("h4", content) { }
        public H4(params object[] content) : base("h4", content) { }
    }
    public class H5 : Element
    {
        public H5() : base("h5") { }
        public H5(object content) : base("h5", content) { }
        public H5(params object[] content) : base("h5", content) { }
    }
    public class Ol : Element
    {
        public Ol() : base("ol") { }
        public Ol(object content) : base("ol", content) { }
        public Ol(params object[] content) : base("ol", content) { }
    }
    /// <summary>
    /// Ul's typed overloads take these items, and Breadcrumb.Add wraps each item in one.
    /// </summary>
    public class Li : Element
    {
        public Li() : base("li") { }
        public Li(object content) : base("li", content) { }
        public Li(params object[] content) : base("li", content) { }
    }
    public class Pre : Element
    {
        public Pre() : base("pre") { }
        public Pre(object content) : base("pre", content) { }
        public Pre(params object[] content) : base("pre", content) { }
    }
    /// <summary>
    /// Rows are whatever children are given; no tbody or thead is added automatically.
    /// </summary>
    public class Table : Element
    {
        public Table() : base("table") { }
        public Table(object content) : base("table", content) { }
        public Table(params object[] content) : base("table", content) { }
    }
    public class Tr : Element
    {
        public Tr() : base("tr") { }
        public Tr(object content) : base("tr", content) { }
        public Tr(params object[] content) : base("tr", content) { }
    }
    public class Td : Element
    {
        public Td() : base("td") { }
        public Td(object content) : base("td", content) { }
        public Td(params object[] content) : base("td", content) { }
    }
    public class Th : Element
    {
        public Th() : base("th") { }
        public Th(object content) : base("th", content) { }
        public Th(params object[] content) : base("th", content) { }
    }
    public class Thead : Element
    {
        public Thead() : base("thead") { }
        public Thead(object content) : base("thead", content) { }
        public Thead(params object[] content) : base("thead", content) { }
    }
    public class Tbody : Element
    {
        public Tbody() : base("tbody") { }
        public Tbody(object content) : base("tbody", content) { }
        public Tbody(params object[] content) : base("tbody", content) { }
    }
    public class Br : Element
    {
        public Br() : base("br") { }
        public Br(object content) : base("br", content) { }
        public Br(params object[] content) : base("br", content) { }
    }
    public class Hr : Element
    {
        public Hr() : base("hr") { }
        public Hr(object content) : base("hr", content) { }
        public Hr(params object[] content) : base("hr", content) { }
    }
    public class Sup : Element
    {
        public Sup() : base("sup") { }
        public Sup(object content) : base("sup", content) { }
        public Sup(params object[] content) : base("sup", content) { }
    }
    public class Sub : Element
    {
        public Sub() : base("sub") { }
        public Sub(object content) : base("sub", content) { }
        public Sub(params object[] content) : base("sub", content) { }
    }
    /// <summary>
    /// Like every tag here, it adds no attributes of its own; classes, id and style come from
    /// Element.
    /// </summary>
    public class Nav : Element
    {
        public Nav() : base("nav") { }
        public Nav(object content) : base("nav", content) { }
        public Nav(params object[] content) : base("nav", content) { }
    }
    public class Section : Element
    {
        public Section() : base("section") { }
        public Section(object content) : base("section", content) { }
        public Section(params object[] content) : base("section", content) { }
    }
    public class Header : Element
    {
        public Header() : base("header") { }
        public Header(object content) : base("header", content) { }
        public Header(params object[] content) : base("header", content) { }
    }
    public class Footer : Element
    {
        public Footer() : base("footer") { }
        public Footer(object content) : base("footer", content) { }
        public Footer(params object[] content) : base("footer", content) { }
    }
}
