/*
 * Wraps a SimpleAdministrationBanner titled bannerTitle that holds the given sections, and renders
 * only its inner HTML, so the element's own tag never appears.
 */
using System;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Reference
{
    internal sealed class ReferenceBanner : Element
    {
        /// <summary>
        /// A null sections array throws ArgumentNullException. Each section is added to the banner
        /// in the order given.
        /// </summary>
        public ReferenceBanner(string bannerTitle, params BannerSection[] sections)
            : base("uninclused")
        {
            if (sections == null)
                throw new ArgumentNullException(nameof(sections));

            this.Banner = new SimpleAdministrationBanner(bannerTitle);

            foreach (var s in sections)
                this.Banner.Controls.Add(s);

            this.Controls.Add(this.Banner);
        }

        public SimpleAdministrationBanner Banner { get; }

        protected override void WriteHtml(SlimHtmlTextWriter writer) => this.WriteInnerHtml(writer);
    }
}
