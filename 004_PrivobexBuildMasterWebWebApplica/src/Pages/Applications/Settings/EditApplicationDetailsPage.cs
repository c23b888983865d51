/*
 * Shows a modal form to edit an application's group, URL slug, icon and description; the name is
 * displayed read-only. CreateChildControls refreshes the application cache, prefills the inputs
 * from the application, and wires a Save postback. If validation passes, Save writes the
 * description, group and serialized configuration in one transaction, then clears caches and
 * closes the modal.
 */
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Serialization;
using Privobex.Web.HttpArgs;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using System;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Settings
{
    [ModalPage]
    [CanonicalUrl("/administration/settings/application-group")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
    [PageTitle("Change Application Icon & Details")]
    internal sealed class EditApplicationDetailsPage : BuildMasterSimplePage, ISecuredByApplication
    {
        [IdQueryStringArgument]
        public ApplicationId ApplicationId { get; set; }

        public static string BuildUrl(ApplicationId applicationId)
        {
            // The id travels as the "ApplicationId" query argument, which the
            // IdQueryStringArgument property reads back.
            return HttpArgumentProvider.BuildUrl<EditApplicationDetailsPage>(Arg("ApplicationId", applicationId));
        }
        protected override void CreateChildControls()
        {
            // Clearing first makes the form prefill from current stored values rather than a
            // cached copy.
            ApplicationCache.Invalidate();
            var application = ApplicationCache.GetApplication(this.ApplicationId);
            var ddlApplicationGroup = new BuildMaster.Web.WebApplication.Controls.ApplicationGroupPicker { Value = application.ApplicationGroup_Name };
            var txtIcon = new AhTextInput { Value = application.ApplicationConfiguration.IconUrl, Placeholder = "specify a URL or an emoticon like 🎩" };
            var txtDescription = new AhTextArea { Value = application.Application_Description, Placeholder = "optional", Rows = 4 };
            // The pattern accepts "my-app-2" but not "2app" or "My-App". The placeholder shows the
            // numeric id, which the help text says is used in URLs when no slug is set.
            var txtSlug = new AhTextInput { Value = application.ApplicationConfiguration.Slug, Placeholder = application.Application_Id.ToString(), Pattern = @"[a-z][a-z0-9\-]*", ValueValidationMessage = "Must start with a lower-case letter and contain only lower-case letters, dashes, and numbers.", MaxLength = 50 };

            var btnSave = new PostBackButtonLink("Save", () =>
            {
                // Stops the save when any input fails validation, such as the slug pattern.
                if (!this.IsValid)
                    return;

                using (var db = new BuildMaster.Data.DB.Context())
                {
                    // Opened before GetOrCreateApplicationGroup so that a new group and the
                    // application edit commit together.
                    db.BeginTransaction();

                    // Empty inputs become null, so a cleared icon or slug is stored as absent.
                    // These assignments change the configuration object that is then serialized to
                    // XML below.
                    application.ApplicationConfiguration.IconUrl = txtIcon.Value.NullIf("");
                    application.ApplicationConfiguration.Slug = txtSlug.Value.NullIf("");

                    // The name is passed back unchanged because the form has no input for it.
                    db.Applications_EditApplication(
                        this.ApplicationId,
                        application.Application_Name,
                        txtDescription.Value.NullIf(""),
                        ddlApplicationGroup.GetOrCreateApplicationGroup(db),
                        configuration_Xml: Persistence.SerializeToPersistedObjectXml(application.ApplicationConfiguration));

                    db.CommitTransaction();

                    // Done after commit so other pages and permission checks pick up the new
                    // group, slug and icon.
                    ApplicationCache.Invalidate();
                    UserContext.InvalidateCache();
                    this.CloseModalWindow();
                }
            });

            AhControls.Add(this.MainContent,
                new SlimFormField("Application Name:", application.Application_Name),
                new SlimFormField("Application group:", ddlApplicationGroup),
                new SlimFormField("Url slug:", txtSlug) { HelpText = "When set, this will be used in instead of the application ID for more user-friendly URLs" },
                new SlimFormField("Icon:", txtIcon),
                new SlimFormField("Description:", txtDescription),
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}
