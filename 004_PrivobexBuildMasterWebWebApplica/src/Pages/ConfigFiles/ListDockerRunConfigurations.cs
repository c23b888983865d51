/*
 * Shows an application's Docker run configurations page. It has a navigation banner with a link to
 * the application's settings, followed by onboarding controls and a configuration file list
 * filtered by the type code D. The application comes from the ApplicationId property of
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

[CanonicalUrl("/docker-run-configuration")]
[SecuredTaskRequired(BuildMasterSecuredTask.ConfigurationFiles_ViewConfigurationFiles)]
internal sealed class ListDockerRunConfigurations : BuildMasterSimplePage, IApplicationHandler
{
    public BuildMaster.ApplicationId ApplicationId { get; set; }

    public static string BuildUrl(int applicationId)
    {
        return BuildUrlBase<ListDockerRunConfigurations>(applicationId);
    }

    protected override void CreateChildControls()
    {
        this.Title = this.ApplicationId.Name + " Docker Run Configs";

        var banner = new ApplicationNavigationBanner(this.ApplicationId, this.Title);
        banner.Add("Settings", ApplicationAllSettingsPage.BuildUrl(this.ApplicationId));

        // ConfigFileList receives the numeric Id rather than the ApplicationId object. The D code
        // is the only thing separating this list from the Docker Compose page, which passes C.
        this.MainContent.Add(
            banner,
            new ContentContainer(
                new OnboardingUtil(this, this.ApplicationId).CreateOnboardingControls(),
                new ConfigFileList(this.ApplicationId.Id, "D")
            )
        );
    }
}
