/*
 * Two modal pages control which git library applications use. GitSettingsPage toggles UseLilGit in
 * one application's configuration and saves it, passing the application's other fields back as
 * loaded. When the system-wide UseNewGitBackend setting is on, it shows a notice in place of the
 * checkbox and hides Save. The nested SystemGitSettingsPage, reached from the "Set for all
 * Apps..." link, writes that system-wide setting directly. Both pages close their modal after
 * saving.
 */
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Settings;

[CanonicalUrl("/settings/git-library")]
[SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
[PageTitle("Git Library Settings")]
[ModalPage]
internal sealed class GitSettingsPage : BuildMasterSimplePage, IApplicationHandler
{
    public ApplicationId ApplicationId { get; set; }

    /// <summary>
    /// Builds the URL through the shared BuildUrlBase helper with the application ID, as
    /// LegacySettingsPage does.
    /// </summary>
    public static string BuildUrl(ApplicationId applicationId) => BuildUrlBase<GitSettingsPage>(applicationId);

    protected override void CreateChildControls()
    {
        // Read without invalidating the cache first, so the form shows the cached configuration;
        // the postback changes and saves these same objects.
        var application = ApplicationCache.GetApplication(this.ApplicationId);
        var config = application.ApplicationConfiguration;

        var chkUseLiGit = new AhCheckboxInput("Use new git library (recommended)")
        {
            Checked = config.UseLilGit
        };

        var button = new PostBackButtonLink(
            buttonText: "Save",
            postback: () =>
            {
                config.UseLilGit = chkUseLiGit.Checked;
                // Passes null where EditApplicationFeaturesPage passes the release number scheme,
                // and the other application fields as loaded, so the stored configuration differs
                // only in UseLilGit.
                Data.DB.Applications_EditApplication(this.ApplicationId, application.Application_Name, application.Application_Description, application.ApplicationGroup_Id, null, application.BuildNumber_Scheme_Name, Persistence.SerializeToPersistedObjectXml(config), null);
                ApplicationCache.Invalidate();

                this.CloseModalWindow(true);
            }
        )
        {
            // Hidden when the system setting forces the new library, because the checkbox is then
            // replaced by a notice and there is no per-application value to save.
            Visible = !BuildMasterConfig.Web.UseNewGitBackend
        };

        // Whether the checkbox or the "Configured at system-level" notice is shown depends on the
        // same UseNewGitBackend flag that hides Save.
        this.MainContent.Add(
            InfoBox.Info("BuildMaster 2025 includes a new library to interact with Git repositories. While it is more performant and has improved logging, it may introduce regressions or behavioral changes on older Git repositories."),
            new SlimFormField(
                "Options:",
                BuildMasterConfig.Web.UseNewGitBackend
                ? new InfoBlock(InfoBlockType.Information, "Use new git library is forced at the system level")
                {
                    Solid = false,
                    Title = "Configured at system-level"
                }
                : chkUseLiGit
            ),
            new ActionButtonContainer()
            {
                new LeftAlignedButtonContainer(new ButtonLink(SystemGitSettingsPage.BuildUrl(), "Set for all Apps...") { Color = ButtonColor.Light }.ToSecuredLink(BuildMasterSecuredTask.Applications_ManageApplication)),
                button,
                new CloseModalButtonLink()
            }
        );
    }

    /// <summary>
    /// Edits the system-wide flag that the page above checks; it requires the same secured task as
    /// the per-application page.
    /// </summary>
    [CanonicalUrl("/settings/git-library/system")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
    [PageTitle("Force New Git Library Settings")]
    [ModalPage]
    internal sealed class SystemGitSettingsPage : BuildMasterSimplePage
    {
        public static string BuildUrl() => BuildUrlBase<SystemGitSettingsPage>();

        protected override void CreateChildControls()
        {
            var chkUseLiGit = new AhCheckboxInput("Force new git library for all applications")
            {
                Checked = BuildMasterConfig.Web.UseNewGitBackend
            };

            var button = new PostBackButtonLink(
                buttonText: "Save",
                postback: () =>
                {
                    // Written straight to BuildMasterConfig; no application record is saved and no
                    // cache is invalidated here.
                    BuildMasterConfig.Web.UseNewGitBackend = chkUseLiGit.Checked;

                    this.CloseModalWindow(true);
                }
            );

            this.MainContent.Add(
                InfoBox.Warning("You can force all applications to use the new git library. We recommend this setting only after testing a handful of applications."),
                new SlimFormField(
                    "Options:",
                    chkUseLiGit
                ),
                new ActionButtonContainer()
                {
                    new LeftAlignedButtonContainer(),
                    button,
                    new CloseModalButtonLink()
                }
            );
        }
    }
}
