/*
 * Base for the security administration pages: it draws the shared tab strip, title banner and
 * breadcrumb, and each subclass supplies its own content. The sealed CreateChildControls first
 * builds the tabs, with an optional top-right button beside them. It then calls AddMainContent
 * with the content container's controls, and only afterwards asks for extra banner sections, so
 * both hooks run in that order. A concrete page must be one of the four tabbed pages, because the
 * title comes from the single tab marked selected.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ApiKeys;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.UserDirectories;
using Privobex.Web;
using Privobex.Extensibility.UserDirectories;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security;

internal abstract class SecurityPageBase : BuildMasterSimplePage
{
    public SecurityPageBase()
    {
    }

    /// <summary>
    /// The generic constraint limits these URLs to concrete, constructible security pages.
    /// </summary>
    protected static string BuildUrlBase<TPage>(int? userDirectoryId) where TPage : SecurityPageBase, new() => HttpArgumentProvider.BuildUrl<TPage>();

    protected sealed override void CreateChildControls()
    {
        List<(string Text, string Url, bool IsSelected)> tabs =
        [
            ("Domains / User Directories", ManageUserDirectoriesPage.BuildUrl(), this is ManageUserDirectoriesPage),
            ("Built-In Users & Groups", UsersPage.BuildUrl(), this is UsersPage),
            ("API Keys", ApiKeysOverviewPage.BuildUrl(), this is ApiKeysOverviewPage),
            ("Tasks / Permissions", TasksPage.BuildUrl(), this is TasksPage)
        ];
        // Single throws unless exactly one tab matches the page's type, so any new subclass needs
        // its own tab entry.
        var ctlTitle = tabs.Single(t => t.IsSelected).Text;

        var ctlTabs = new SolidTabs(tabs.Select(t => new Tab(t.Text, t.Url, t.IsSelected)));
        var mainContent = new ContentContainer();
        var topRightMultiButtonLink = this.GetTopRightMultiButtonLink();
        // When a subclass supplies a button, the tabs and the button share one container;
        // otherwise the tabs stand alone.
        if (topRightMultiButtonLink != null)
        {
            mainContent.Controls.Add(
                new TabsAndButtonContainer(ctlTabs, topRightMultiButtonLink)
            );
        }
        else
        {
            mainContent.Controls.Add(ctlTabs);
        }

        // Subclass content is added after the tabs, so the tabs always come first in the
        // container.
        this.AddMainContent(mainContent.Controls);

        var banner = new Banner(
            new BannerSection(
                new Breadcrumb
                {
                    { "Administration", AdministrationOverviewPage.BuildUrl() },
                    { "Security", ManageUserDirectoriesPage.BuildUrl() }
                },
                new H1(ctlTitle)
            )
        );
        // Runs after AddMainContent, so a subclass can build banner sections from the content it
        // has already added.
        var bannerSections = this.CreateBannerSections(mainContent);
        if (bannerSections != null)
            banner.Controls.Add(bannerSections!);
        // The banner is placed above the content container.
        this.MainContent.Add(banner, mainContent);
    }

    /// <summary>
    /// The directory whose users a page shows: the built-in one, since the pages' URLs carry no directory.
    /// </summary>
    protected UserDirectory UserDirectory => WebSecurity.UserDirectories.Value.First(d => d.Item2 is BuiltInDirectory).Item2;

    /// <summary>
    /// Opens the effective-privileges modal with no user preselected.
    /// </summary>
    protected ISimpleControl CreateTestPrivilegesButton() => new OpenModalButtonLink(EffectivePrivilegesPage.BuildUrl(null), "Test Privileges");

    protected ISimpleControl CreateHybridDirectoryNotice() => InfoBox.Info("Users and groups come from several directories; they are managed in those directories.");

    protected ISimpleControl CreateDirectoryNotice(string directoryName) => InfoBox.Info($"Users and groups come from the {directoryName} directory and are managed there.");

    /// <summary>
    /// Null by default, which leaves the tabs without a button.
    /// </summary>
    protected virtual MultiButtonLink? GetTopRightMultiButtonLink() => null;

    protected virtual BannerSection[]? CreateBannerSections(ContentContainer mainContent) => null;

    protected abstract void AddMainContent(IList<ISimpleControl> mainContent);
}
