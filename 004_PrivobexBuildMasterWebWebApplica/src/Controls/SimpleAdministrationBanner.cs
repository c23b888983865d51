/*
 * Builds an administration page banner whose first section holds a breadcrumb that starts with an
 * Administration link, followed by the page title. Any extra sections are added after that.
 * IEnumerable is implemented so that collection-initializer syntax can call Add to append more
 * breadcrumb entries. Its enumerator returns null, so the banner cannot be iterated.
 */
using System.Collections;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Microsoft.Extensions.Localization;
namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class SimpleAdministrationBanner : SimplePageControl,  IEnumerable
    {
        private readonly Breadcrumb ctlBreadcrumb;
        public SimpleAdministrationBanner(string bannerTitle, params BannerSection[] bannerSections) : base()
        {
            //breadcrumb
            ctlBreadcrumb = new Breadcrumb();
            ctlBreadcrumb.Add("Administration", AdministrationOverviewPage.BuildUrl());
            // The breadcrumb and the title heading together form the first banner section.
            var innerBannerSections = new BannerSection([ctlBreadcrumb, new H1(bannerTitle) ]);
            
            this.Banner = new Banner(innerBannerSections);
            if(bannerSections is not null)
            {
                this.Banner.Controls.Add(bannerSections);
            }
            
            this.Controls.Add(Banner);
        }

        public Banner Banner { get; }

        public void Add(string name, string href)
        {
            this.ctlBreadcrumb.Add(name, href);
        }
        /// <summary>
        /// Localized names bypass the breadcrumb's own Add and append a list item containing a link
        /// directly.
        /// </summary>
        public void Add(LocalizedString name, string href)
        {
            this.ctlBreadcrumb.Controls.Add(new Li(new A(name) { Href = href }));
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return null;
        }
    }
}
