/*
 * Builds a page banner holding a breadcrumb above an H1 title, followed by any extra banner
 * sections, and fills the breadcrumb according to the application scope. In global scope the
 * breadcrumb stays empty unless an Administration link is requested. For a specific application it
 * gets the group link when the application has a group, then a linked application name with icon,
 * and an application dropdown navigation bar is added after the banner. The shorter constructors
 * chain into the full one, and Add appends more breadcrumb entries afterwards.
 */
#nullable disable

using System.Collections;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls.Layout;

/// <summary>
/// Implementing IEnumerable alongside Add(name, href) lets callers append breadcrumb entries with
/// collection initializer syntax, e.g. new BuildMasterBanner("Title") { { "Builds", url } }.
/// </summary>
internal sealed class BuildMasterBanner : SimplePageControl, IEnumerable
{
    private readonly Breadcrumb ctlBreadcrumb = new();

    public BuildMasterBanner(string bannerTitle, params BannerSection[] bannerSections) : this(default, bannerTitle, bannerSections) { }

    public BuildMasterBanner(ApplicationId applicationId, string bannerTitle, params BannerSection[] bannerSections) : this(applicationId, false, bannerTitle, bannerSections) { }

    public BuildMasterBanner(ApplicationId applicationId, bool showAdminForGlobal, string bannerTitle, params BannerSection[] bannerSections)
    {
        var banner = new Banner(
            new BannerSection(
                this.ctlBreadcrumb,
                new H1(bannerTitle)
            )
        );
        if (bannerSections != null)
        {
            banner.Controls.Add(bannerSections);
        }
        this.Controls.Add(banner);

        // by default nothing is in the breadcrumb
        if (applicationId.IsGlobal)
        {
            if (showAdminForGlobal)
            {
                this.ctlBreadcrumb.Add("Administration", AdministrationOverviewPage.BuildUrl());
            }
        }
        else
        {
            banner.WrapperCssClasses.Add("application-navigation-banner");

            var app = ApplicationCache.GetApplication(applicationId.Id);

            if (app.ApplicationGroup_Id.HasValue)
            {
                this.ctlBreadcrumb.Add(app.ApplicationGroup_Name, AllApplicationsPage.BuildUrl(app.ApplicationGroup_Id));
            }

            // The application entry is added as a raw list item rather than through
            // Breadcrumb.Add, so the link can hold the Icon16 application icon beside the name.
            this.ctlBreadcrumb.Controls.Add(new Li(new A(new ApplicationIcon(app, ApplicationIconSize.Icon16), app.Application_Name) { Href = ApplicationOverviewPage.BuildUrl(app.Application_Id) }));

            this.Controls.Add(new ApplicationDropdownNavigationBar { ApplicationId = applicationId.Id });
        }
    }

    /// <summary>
    /// Adds the specified name and href.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <param name="href">The href.</param>
    public void Add(string name, string href)
    {
        this.ctlBreadcrumb.Add(name, href);
    }

    IEnumerator IEnumerable.GetEnumerator() => null;
}
