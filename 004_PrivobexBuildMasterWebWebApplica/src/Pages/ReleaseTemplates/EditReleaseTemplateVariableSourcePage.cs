/*
 * Second modal step for a template variable whose type has persistent properties: it edits the
 * extra settings of that variable's Type object. CreateChildControls finds the variable at the
 * required VariableIndex in the working template and binds an editor chosen by the type's runtime
 * class to it. Save writes the editor's fields back into that same object, then saves the template
 * and closes.
 */
using Privobex.BuildMaster.Applications;
using Privobex.Extensibility.Credentials;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.Extensibility;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ReleaseTemplates
{
    [CanonicalUrl("/release-templates/edit/variable-source")]
    [PageTitle("Edit Template Variable Source")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Releases_ManageRelease)]
    [ModalPage]
    internal sealed class EditReleaseTemplateVariableSourcePage : ReleaseTemplateEditorPageBase
    {
        public static string BuildUrl(ApplicationId applicationId, RaftItemId templateId, int variableIndex)
        {
            return BuildMasterSimplePage.BuildUrlBase<EditReleaseTemplateVariableSourcePage>(applicationId, Arg("TemplateId", templateId), Arg("VariableIndex", variableIndex));
        }

        [QueryStringArgument]
        public int VariableIndex { get; set; }

        protected override void CreateChildControls()
        {
            // An index at or past the end of the list closes the modal instead of rendering, for
            // example a stale URL after variables were removed.
            if (this.WorkingTemplate.TemplateVariables.Count <= this.VariableIndex)
            {
                this.CloseModalWindow(true, null, null);
                return;
            }

            var variable = this.WorkingTemplate.TemplateVariables[this.VariableIndex];
            var instance = variable.Type;
            // The editor is picked by the runtime class of the Type object and is given a
            // credential resolution context for the current application.
            var editor = VariableTemplateTypeEditor.GetEditor(instance.GetType());
            editor.BindToInstance(instance);
            editor.EditorContext = new CredentialResolutionContext(this.ApplicationId, null);

            var btnSave = new PostBackButtonLink("Save Variable", () =>
            {
                // WriteToInstance changes the Type object that lives inside the working template,
                // so the following save persists the edits without reassigning variable.Type.
                editor.WriteToInstance(instance);
                this.SaveWorkingTemplateAndClose();
            });

            this.MainContent.Add(
                InfoBox.Info("This Variable Type has additional fields which may be configured."),
                new SlimFormField("Variable name:", variable.Name),
                editor.EditorControl,
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
