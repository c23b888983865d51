/*
 * Modal that confirms deleting one variable value renderer and deletes it by id on a red button,
 * closing and refreshing the parent. A missing renderer throws ArgumentException while the page
 * builds instead of closing quietly. The privilege check runs through IPrivilegesValidator, which
 * reads the renderer a second time, synchronously, to learn its scope.
 */
using System;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Variables
{
    /// <summary>
    /// Modal page that deletes one variable value renderer. Global variable rights allow any renderer; otherwise the
    /// right to manage the renderer's own application is needed.
    /// </summary>
    [ModalPage]
    [PageTitle("Delete Variable Value Renderer")]
    [CanonicalUrl("/administration/variables/value-renderers/delete")]
    internal sealed class DeleteVariableValueRendererPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public int VariableValueRendererId { get; set; }

        public static string BuildUrl(int variableValueRendererId) => HttpArgumentProvider.BuildUrl<DeleteVariableValueRendererPage>(Arg(nameof(VariableValueRendererId), variableValueRendererId));

        protected override async Task CreateChildControlsAsync()
        {
            // The throw names the id argument, so a stale link surfaces as an error rather than an
            // empty confirmation.
            var renderer = await DB.VariableValueRenderers_GetVariableValueRendererAsync(this.VariableValueRendererId)
                ?? throw new ArgumentException($"Variable value renderer (ID={this.VariableValueRendererId}) not found.", nameof(this.VariableValueRendererId));

            this.MainContent.Add(
                new P("Are you sure you want to delete the value renderer of ", new Element("code", renderer.Variable_Name), "? Its values will be shown as they are."),
                new ActionButtonContainer(
                    new PostBackButtonLink("Delete Renderer", async () =>
                    {
                        // Deletes by the query-string id, then refreshes the parent so the
                        // renderer leaves its list.
                        await DB.VariableValueRenderers_DeleteVariableValueRendererAsync(this.VariableValueRendererId);
                        this.CloseModalWindow(refreshParent: true);
                    }) { Color = ButtonColor.Red },
                    new CloseModalButtonLink()
                )
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
            // Holders of the global-variables task may delete any renderer, so no renderer lookup
            // is needed.
            if (WebUserContext.CanPerformTask(BuildMasterSecuredTask.Variables_ManageGlobalVariables))
                return;

            // Otherwise the application-management right is checked against the renderer's
            // application group and application. A missing renderer passes null for both scope
            // values.
            var renderer = DB.VariableValueRenderers_GetVariableValueRenderer(this.VariableValueRendererId);
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Applications_ManageApplication, renderer?.ApplicationGroup_Id, renderer?.Application_Id);
        }
    }
}
