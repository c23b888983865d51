/*
 * Shows a modal confirming that a script template is about to be edited as OtterScript. It first
 * checks that the raft item exists and has a non-blank template type, and throws otherwise. It
 * then offers a pop-up link to the visual plan editor for the same item, and warns that once the
 * script is saved it can no longer be edited as a template.
 */
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.BuildMaster.Web.WebApplication.Pages.OtterScriptEditor;
using Privobex.BuildMaster.Web.WebApplication.Pages.Scripts.ScriptTemplates;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts;

[ModalPage]
[CanonicalUrl("/scripts/edit-as-otterscript")]
[SecuredTaskRequired(BuildMasterSecuredTask.Scripts_ManageScripts)]
internal sealed class ConvertScriptTemplatePage : BuildMasterSimplePage, ISecuredByApplication
{
    [RaftItemIdQueryStringArgument]
    public RaftItemId RaftItemId { get; set; }

    /// <summary>
    /// Permission checks use the application that owns the script's raft item.
    /// </summary>
    ApplicationId ISecuredByApplication.ApplicationId => this.RaftItemId.ApplicationId;

    public static string BuildUrl(RaftItemId raftItemId) => HttpArgumentProvider.BuildUrl<ConvertScriptTemplatePage>(Arg("RaftItemId", raftItemId));

    protected override void CreateChildControls()
    {
        this.Title = "Edit as OtterScript";

        var script = RaftItems.GetItem(this.RaftItemId);
        // A missing item or an item without a template type stops rendering with an exception
        // instead of showing the page.
        if (!script.Exists)
            throw new ArgumentException($"Script {this.RaftItemId} not found.");

        if (string.IsNullOrWhiteSpace(script.ScriptTemplateType.Value))
            throw new InvalidOperationException($"Script {this.RaftItemId} is not a script template.");

        // The title uses the template editor's display name when one is registered, and otherwise
        // the raw template type value.
        this.Title = "Edit \"" + (ScriptTemplateEditor.TryGetEditorName(script.ScriptTemplateType.Value, out var name) ? name : script.ScriptTemplateType.Value) + "\" as OtterScript";

        this.MainContent.Add(
            new CuteInfoBox("Unlock the full power of BuildMaster with OtterScript", "Although OtterScript is based on programming logic, you don't need to be a coder to master it. There's a Text Editor and a Low-Code Visual Editor where you can Drag-and-Drop statements.", "ninja.svg",
                new P("Once you save the changed script, you won't be able to edit it as a template again.")
            ),

            new ActionButtonContainer(
                new ButtonLink(VisualPlanEditor2Page.BuildUrl(this.RaftItemId), "Edit as OtterScript").ToPopUpLink(true),
                new CloseModalButtonLink()
            )
        );
    }
}
