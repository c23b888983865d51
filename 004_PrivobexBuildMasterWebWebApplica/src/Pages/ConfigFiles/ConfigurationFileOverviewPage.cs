/*
 * Shows an application's configuration files. It sets the title from the application name, adds a
 * banner linking to the application's settings page, and fills the content with onboarding
 * controls followed by the list of that application's configuration files.
 */
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles;

/// <summary>
/// This page needs ConfigurationFiles_ManageConfigurationFiles, while the history page needs only
/// ConfigurationFiles_ViewConfigurationFiles.
/// </summary>
[CanonicalUrl("/configuration-files")]
[SecuredTaskRequired(BuildMasterSecuredTask.ConfigurationFiles_ManageConfigurationFiles)]
internal sealed class ConfigurationFileOverviewPage : BuildMasterSimplePage, IApplicationHandler
{
    public ApplicationId ApplicationId { get; set; }

    /// <summary>
    /// Takes only the application id; the page has no other query-string arguments.
    /// </summary>
    public static string BuildUrl(int applicationId) => BuildUrlBase<ConfigurationFileOverviewPage>(applicationId);

    protected override void CreateChildControls()
    {
        // Must run before the banner is built, because the banner receives this.Title as its
        // heading.
        this.Title = this.ApplicationId.Name + " Configuration Files";

        MainContent.Add(
            new ApplicationNavigationBanner(this.ApplicationId, this.Title)
            {
                { "Settings", ApplicationAllSettingsPage.BuildUrl(this.ApplicationId) }
            },

            new ContentContainer(
                new OnboardingUtil(this, this.ApplicationId).CreateOnboardingControls(),
                new ConfigFileList(this.ApplicationId.Id)
            )
        );
    }
}
