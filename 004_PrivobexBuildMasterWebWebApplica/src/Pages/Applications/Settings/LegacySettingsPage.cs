/*
 * Modal page that edits the free-text build page description kept in one application's
 * configuration. It loads the application from ApplicationCache and fills a text area with
 * BuildPagesText. On Save it writes the text into the same configuration object, serializes it to
 * XML and stores it through Applications_EditApplication, passing the other application fields
 * back as loaded. The cache is then invalidated and the modal closed.
 */
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;
using System;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Settings;

[CanonicalUrl("/settings/descriptions")]
[SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
[PageTitle("Other Legacy Settings Descriptions")]
[ModalPage]
internal sealed class LegacySettingsPage : BuildMasterSimplePage, IApplicationHandler
{
    public ApplicationId ApplicationId { get; set; }

    public static string BuildUrl(ApplicationId applicationId) => BuildUrlBase<LegacySettingsPage>(applicationId);

    protected override void CreateChildControls()
    {
        // Read from the cache as it stands; the postback changes and saves these same objects.
        var application = ApplicationCache.GetApplication(this.ApplicationId);
        var config = application.ApplicationConfiguration;

        var txtBuildPagesText = new AhTextArea()
        {
            Value = config.BuildPagesText,
        };

        var button = new PostBackButtonLink(
            buttonText: "Save",
            postback: () =>
            {
                config.BuildPagesText = txtBuildPagesText.Value;
                // Null goes where EditApplicationFeaturesPage passes the release number scheme;
                // name, description, group and build scheme are the values loaded from the cache.
                Data.DB.Applications_EditApplication(this.ApplicationId, application.Application_Name, application.Application_Description, application.ApplicationGroup_Id, null, application.BuildNumber_Scheme_Name, Persistence.SerializeToPersistedObjectXml(config), null);
                ApplicationCache.Invalidate();

                this.CloseModalWindow(true);
            }
        );

        this.MainContent.Add(
            new SlimFormField("Build page description:", txtBuildPagesText)
            {
                HelpText = "This description will be displayed on the build pages, below the navigation bar; it is primarily intended for tutorial/training purposes."
            },
            new ActionButtonContainer(button, new CloseModalButtonLink())
        );
    }
}
