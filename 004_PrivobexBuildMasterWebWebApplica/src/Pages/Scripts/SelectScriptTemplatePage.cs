/*
 * Lists each concrete ScriptTemplateEditor subclass defined in that type's assembly as a pick list
 * entry. Each entry links to the template editor for the current application. Titles and
 * descriptions come from each type's DisplayName and Description attributes, falling back to the
 * type name and an empty string.
 */
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Scripts.ScriptTemplates;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts;

[ModalPage]
[CanonicalUrl("/scripts/select-template")]
[SecuredTaskRequired(BuildMasterSecuredTask.Scripts_ManageScripts)]
internal sealed class SelectScriptTemplatePage : BuildMasterSimplePage
{
    [IdQueryStringArgument]
    public ApplicationId ApplicationId { get; set; }

    public static string BuildUrl(ApplicationId applicationId)
    {
        return HttpArgumentProvider.BuildUrl<SelectScriptTemplatePage>(
            Arg(nameof(ApplicationId), applicationId)
        );
    }

    protected override void CreateChildControls()
    {
        // FirstOrDefault() yields null when the application has no Git connection, and the page
        // still renders.
        var gitConnection = GitConnection.GetConnections(this.ApplicationId).FirstOrDefault();

        // IsSubclassOf is false for ScriptTemplateEditor itself, and abstract subclasses are
        // filtered out, so only types that can be edited are listed.
        var templates = typeof(ScriptTemplateEditor).Assembly.DefinedTypes
            .Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(ScriptTemplateEditor)));

        this.MainContent.Add(
            new PickList(
                from t in templates
                select new PickListItem(
                    EditScriptTemplatePage.BuildUrl(this.ApplicationId, t.Name),
                    t.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? t.Name,
                    t.GetCustomAttribute<DescriptionAttribute>()?.Description ?? string.Empty
                )
            ),
            new ActionButtonContainer(
                new CloseModalButtonLink()
            )
        );
    }
}
