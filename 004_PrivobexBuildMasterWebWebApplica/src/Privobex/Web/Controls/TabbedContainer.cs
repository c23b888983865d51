/*
 * Builds a tabbed panel from TabbedContent pairs, each holding a tab and a div of content. The
 * container writes an UnderlinedTabs strip followed by every content div, then emits a jQuery call
 * to inedojq_TabbedContainer from a bundled script that depends on jQuery. The container always
 * requires an ID so that call can find it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls
{
    public sealed class TabbedContainer : Div, IMandatoryClientIdPolicyContainer
    {
        Boolean? IMandatoryClientIdPolicyContainer.IsIdRequired => true;

        /// <summary>
        /// The chained constructor runs first and already rejects a null array. This check adds the
        /// rejection of an empty array.
        /// </summary>
        public TabbedContainer(params TabbedContent[] contents)
            : this((IEnumerable<TabbedContent>)contents)
        {
            if (contents == null || contents.Length == 0)
                throw new ArgumentNullException("contents");
        }
        public TabbedContainer(IEnumerable<TabbedContent> contents)
        {
            if (contents == null)
                throw new ArgumentNullException("contents");

            // The tabs and the content divs are taken from the same sequence in the same order, so
            // the nth tab matches the nth content div. The sequence is enumerated twice.
            AhControls.Add(this.Controls,
                new UnderlinedTabs(contents.Select(c => c.Tab)),
                contents.Select(c => c.Contents)
            );
        }

        protected override IEnumerable<ClientResource> GetClientResources()
        {
            yield return new JavascriptResource(this.GetType().Assembly, "/Controls/__ToPrivobexLib/inedojq_AhTabbedContainer.js", PrivobexLibCR.jquery);
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            base.WriteHtml(writer);

            // Written after the container's markup, so the element already exists in the page when
            // the invocation is emitted.
            ISimpleControl runAfterLoad = new JQueryInvocation(this, "inedojq_TabbedContainer");
            runAfterLoad.WriteHtml(writer);
        }
    }

    public sealed class TabbedContent
    {
        internal Tab Tab { get; }
        internal Div Contents { get; }

        /// <summary>
        /// The single object is wrapped in a one-element array. That array passes the other
        /// constructor's length check even for null, which is why null is rejected here.
        /// </summary>
        public TabbedContent(object tabName, object contents)
            : this(tabName, new[] { contents })
        {
            if (contents == null)
                throw new ArgumentNullException("contents");
        }
        public TabbedContent(object tabName, params object[] contents)
        {
            if (contents == null || contents.Length == 0)
                throw new ArgumentNullException(nameof(contents));

            if (tabName == null)
                throw new ArgumentNullException(nameof(tabName));

            // A Tab passed as tabName is used as it is. Any other value becomes a new Tab with "#"
            // as its link.
            this.Tab = tabName as Tab ?? new Tab(tabName, "#", false);
            this.Contents = new Div(contents);
        }
    }
}
