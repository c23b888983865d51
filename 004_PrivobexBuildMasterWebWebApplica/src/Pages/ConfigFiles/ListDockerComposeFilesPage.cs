/*
 * Shows an application's Docker Compose files page. It has a navigation banner with a link to the
 * application's settings, followed by onboarding controls and a configuration file list filtered
 * by the type code C. The application comes from the ApplicationId property of
 * IApplicationHandler, and BuildUrl passes the numeric id to BuildUrlBase.
 */
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles;

[CanonicalUrl("/docker-compose")]
[SecuredTaskRequired(BuildMasterSecuredTask.ConfigurationFiles_ViewConfigurationFiles)]
internal sealed class ListDockerComposeFilesPage : BuildMasterSimplePage, IApplicationHandler
{
    public BuildMaster.ApplicationId ApplicationId { get; set; }

    public static string BuildUrl(int applicationId)
    {
        return BuildUrlBase<ListDockerComposeFilesPage>(applicationId);
    }

    protected override void CreateChildControls()
    {
        this.Title = this.ApplicationId.Name + " Docker Compose Files";

        var banner = new ApplicationNavigationBanner(this.ApplicationId, this.Title);
        banner.Add("Settings", ApplicationAllSettingsPage.BuildUrl(this.ApplicationId));

        // ConfigFileList receives the numeric Id rather than the ApplicationId object. The C code
        // is the only thing separating this list from the run-configurations page, which passes D.
        this.MainContent.Add(
            banner,
            new ContentContainer(
                new OnboardingUtil(this, this.ApplicationId).CreateOnboardingControls(),
                new ConfigFileList(this.ApplicationId.Id, "C")
            )
        );
    }
}
