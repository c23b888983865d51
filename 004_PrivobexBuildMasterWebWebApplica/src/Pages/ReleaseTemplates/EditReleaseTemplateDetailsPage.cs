/*
 * Modal editor for a release template's pipeline and description, working on the base class's
 * WorkingTemplate. It preselects the current pipeline, writes the chosen pipeline and trimmed
 * description back on save, and then calls SaveWorkingTemplateAndClose. A red button links to the
 * delete confirmation page for the same template.
 */
using Privobex.BuildMaster.Pipelines;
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
    [CanonicalUrl("/release-templates/edit/details")]
    [PageTitle("Edit Release Template Details")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Releases_ManageRelease)]
    internal sealed class EditReleaseTemplateDetailsPage : ReleaseTemplateEditorPageBase
    {
        public static string BuildUrl(ApplicationId applicationId, RaftItemId templateId) => BuildMasterSimplePage.BuildUrlBase<EditReleaseTemplateDetailsPage>(applicationId, Arg("TemplateId", templateId));

        protected override void CreateChildControls()
        {
            if (this.WorkingTemplate == null)
            {
                this.CloseModalWindow(true);
                return;
            }

            // The template stores its pipeline by name, so it is looked up within the template's
            // application to get the id the picker preselects.
            var currentPipeline = PipelineCache.GetPipeline(TemplateId.ApplicationId, this.WorkingTemplate.Pipeline);

            var ddlPipeline = new PipelinePicker(TemplateId.ApplicationId, currentPipeline.PipelineId);
            var txtDescription = new AhTextArea
            {
                Rows = 5,
                Value = this.WorkingTemplate.Description
            };

            var postBackButtonLink = new PostBackButtonLink(
                "Save Details",
                () =>
                {
                    this.WorkingTemplate.Pipeline = ddlPipeline.SelectedValue;
                    // Surrounding whitespace is trimmed, and an empty result is stored as null;
                    // for example, "  " becomes "" and then null.
                    this.WorkingTemplate.Description = AH.NullIf(txtDescription.Value.Trim(), string.Empty);
                    this.SaveWorkingTemplateAndClose();
                }
            );

            this.MainContent.Add(
                new SlimFormField("Name:", this.TemplateId.ItemName),
                new SlimFormField("Pipeline:", ddlPipeline),
                new SlimFormField("Description:", txtDescription),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(DeleteReleaseTemplatePage.BuildUrl(this.TemplateId), "Delete Release Template") { Color = ButtonColor.Red }
                    ),
                    postBackButtonLink,
                    new CloseModalButtonLink()
                )
            );
        }

    }
}
