/*
 * Modal shown for a variable that has a value renderer but no value at the application's scope.
 * The title and text come from the renderer's variable name. Buttons open the variable editor
 * prefilled with that name and the renderer's application, or the renderer editor. A missing
 * renderer throws ArgumentException. Rights are checked through IPrivilegesValidator exactly as on
 * the delete-renderer page.
 */
using System;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Variables
{
    /// <summary>
    /// Modal page about a variable that has a value renderer but no value at the application's scope: the renderer
    /// adds it to builds and releases, and the user may create the application variable or edit the renderer.
    /// </summary>
    [ModalPage(Height = 300)]
    [CanonicalUrl("/variables/renderer-info")]
    internal sealed class RendererVariableInfoPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public int VariableValueRendererId { get; set; }

        public static string BuildUrl(int variableValueRendererId) => HttpArgumentProvider.BuildUrl<RendererVariableInfoPage>(Arg(nameof(VariableValueRendererId), variableValueRendererId));

        protected override async Task CreateChildControlsAsync()
        {
            // Fails with ArgumentException naming the id when no renderer has it.
            var renderer = await DB.VariableValueRenderers_GetVariableValueRendererAsync(this.VariableValueRendererId)
                ?? throw new ArgumentException($"Variable value renderer (ID={this.VariableValueRendererId}) not found.", nameof(this.VariableValueRendererId));

            // The title is built from the variable name, e.g. "Foo Variable Renderer".
            this.Title = renderer.Variable_Name + " Variable Renderer";
            // The create button passes the renderer's application id, so the new variable is
            // prefilled at that application's scope.
            this.MainContent.Add(
                InfoBox.Info(
                    new SimpleHtml.P(
                        "The ", new Element("code", renderer.Variable_Name),
                        " variable has a value renderer, so it is automatically added to builds and releases, but a variable value does not exist at the application scope."
                    )
                ),
                new ActionButtonContainer(
                    new ButtonLink(Pages.Variables.CreateOrEditVariablePage.BuildUrl(renderer.Variable_Name, renderer.Application_Id), "Create Application Variable"),
                    new ButtonLink(EditVariableValueRendererPage.BuildUrl(variableValueRendererId: renderer.VariableValueRenderer_Id), "Edit Renderer"),
                    new CloseModalButtonLink()
                )
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
            // The global-variables task grants access to any renderer without reading it.
            if (WebUserContext.CanPerformTask(BuildMasterSecuredTask.Variables_ManageGlobalVariables))
                return;

            // A second, synchronous read of the renderer, separate from the page's own read, to
            // learn its scope. A missing renderer gives null group and application ids.
            var renderer = DB.VariableValueRenderers_GetVariableValueRenderer(this.VariableValueRendererId);
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Applications_ManageApplication, renderer?.ApplicationGroup_Id, renderer?.Application_Id);
        }
    }
}
