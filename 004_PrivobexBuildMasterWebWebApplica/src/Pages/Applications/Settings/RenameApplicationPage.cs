/*
 * Renames an application from a modal form that rejects a new name already used by a different
 * application. The text input's ServerValidate looks the trimmed name up in the database, and the
 * Save postback writes the new name while keeping the other stored application fields. After
 * saving, it invalidates the application and user caches and then closes the modal.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Settings;

[ModalPage]
[CanonicalUrl("/administration/settings/application-rename")]
[SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
[PageTitle("Rename Application")]
internal sealed class RenameApplicationPage : BuildMasterSimplePage, ISecuredByApplication
{
    [IdQueryStringArgument]
    public ApplicationId ApplicationId { get; set; }

    public static string BuildUrl(ApplicationId applicationId)
        => HttpArgumentProvider.BuildUrl<RenameApplicationPage>(Arg(nameof(ApplicationId), applicationId));

    protected override void CreateChildControls()
    {
        var application = ApplicationCache.GetApplication(this.ApplicationId);

        var txtApplicationName = new AhTextInput
        {
            Required = true,
            Value = application.Application_Name,
            ServerValidate = val =>
            {
                var newName = val?.Trim();
                var existing = DB.Applications_GetApplication(newName: newName);
                // An unused name yields null, which coalesces to this application's own id and
                // passes, as does a match on this same application, such as a case-only rename.
                if ((existing?.Application_Id ?? this.ApplicationId) != this.ApplicationId)
                {
                    return new(false, "Application names must be unique");
                }

                return true;
            }
        };

        var btnSave = new PostBackButtonLink("Save", () =>
           {
               // Description, group and configuration XML come from the cached record, so only the
               // name changes.
               DB.Applications_EditApplication(
                   this.ApplicationId,
                   txtApplicationName.Value,
                   application.Application_Description,
                   application.ApplicationGroup_Id,
                   configuration_Xml: application.ApplicationConfiguration_Xml
               );

               // Both caches are cleared so pages and per-user data pick up the new name instead
               // of the stale cached one.
               ApplicationCache.Invalidate();
               UserContext.InvalidateCache();

               CloseModalWindow();
           });

        AhControls.Add(
                this.MainContent,
                InfoBox.Warning("Renaming an application may impact scripts and other items you've created that refer to applications by name."),
                new SlimFormField("Application Name:", application.Application_Name),
                new SlimFormField("New Application Name:", txtApplicationName),
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
    }
}
