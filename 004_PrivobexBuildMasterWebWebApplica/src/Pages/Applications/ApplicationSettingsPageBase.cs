/*
 * Gives application settings pages a shared layout: the sealed CreateChildControls builds an
 * application navigation banner and a settings tab strip marking the subclass's Tab, then passes
 * the outer container to the subclass's CreateContentControls for the page's own content.
 */
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using static Privobex.BuildMaster.Web.WebApplication.Controls.ApplicationSettingsTabs;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications
{
    internal abstract class ApplicationSettingsPageBase : ApplicationSimplePageBase
    {
        protected abstract SelectedTab Tab { get; }

        protected sealed override void CreateChildControls()
        {
            var container = new ContentContainer();

            // Runs before the banner is built, so the banner shows the prefixed title; a null
            // ApplicationInfo leaves just a leading space before the title.
            this.Title = this.ApplicationInfo?.ToString() + " " + this.Title;

            this.MainContent.Add(
                new ApplicationNavigationBanner(this.ApplicationId, this.Title),
                container
            );

            container.Controls.Add(
                new ContentContainer(
                    new ApplicationSettingsTabs(this.Tab, this.ApplicationId)
                )
            );

            this.CreateContentControls(container);
        }

        protected abstract void CreateContentControls(SimplePageControl container);
    }
}
