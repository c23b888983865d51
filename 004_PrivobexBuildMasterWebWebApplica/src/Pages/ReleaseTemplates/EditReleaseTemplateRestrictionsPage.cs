/*
 * Modal editor for two release template restrictions, shown as "allow" checkboxes. Each checkbox
 * is the negation of its Restrict flag, both when loaded and when saved, so a checked box means
 * the restriction is off. The save handler writes both flags to the base class's WorkingTemplate
 * and calls SaveWorkingTemplateAndClose.
 */
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ReleaseTemplates
{
    [ModalPage]
    [CanonicalUrl("/release-templates/edit/restrictions")]
    [PageTitle("Edit Release Template Details")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Releases_ManageRelease)]
    internal sealed class EditReleaseTemplateRestrictionsPage : ReleaseTemplateEditorPageBase
    {
        public static string BuildUrl(ApplicationId applicationId, RaftItemId templateId) => BuildMasterSimplePage.BuildUrlBase<EditReleaseTemplateRestrictionsPage>(applicationId, Arg("TemplateId", templateId));

        protected override void CreateChildControls()
        {
            // Without a working template the modal closes and no form is built.
            if (this.WorkingTemplate == null)
            {
                this.CloseModalWindow(true);
                return;
            }

            // For example, a template with RestrictOverridePipeline set to true shows this box
            // unchecked.
            var chkRestrictOverridePipeline = new AhCheckboxInput("Allow pipeline to be overriden")
            {
                Checked = !WorkingTemplate.RestrictOverridePipeline
            };
            var chkAllowVariables = new AhCheckboxInput("Allow all variables to be added")
            {
                Checked = !WorkingTemplate.RestrictVariables
            };

            var postBackButtonLink = new PostBackButtonLink(
                "Save Details",
                () =>
                {
                    // Inverted back, so checking "Allow pipeline to be overriden" stores
                    // RestrictOverridePipeline as false.
                    this.WorkingTemplate.RestrictOverridePipeline = !chkRestrictOverridePipeline.Checked;
                    this.WorkingTemplate.RestrictVariables = !chkAllowVariables.Checked;
                    
                    this.SaveWorkingTemplateAndClose();
                }
            );

            this.MainContent.Add(
                new SlimFormField("Name:", this.TemplateId.ItemName),
                new SlimFormField("Pipeline:", chkRestrictOverridePipeline),
                new SlimFormField("Variables:", chkAllowVariables),
                new ActionButtonContainer(postBackButtonLink, new CloseModalButtonLink())
            );
        }
    }
}
