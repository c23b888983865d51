/*
 * Shows a modal page where a user commits the edited working copy of a script back to its raft
 * item, or discards it. The page sends the client entry point the script id, a language name
 * derived from the editor mode, the dark-mode setting, both Ajax URLs, the original and working
 * script texts, an editor URL, the item name and an error flag. The browser then calls one of the
 * two static Ajax methods. Each of them reads the script id from the "scriptId" query string
 * rather than from page state.
 */
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Users;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts;

[ModalPage]
[CanonicalUrl("/scripts/commit")]
[SecuredTaskRequired(BuildMasterSecuredTask.Scripts_ManageScripts)]
internal sealed class CommitScriptPage : EditScriptPageBase
{
    protected override void IncludePageClientResources()
    {
        base.IncludePageClientResources();
    }

    protected override void CreateChildControls()
    {
        // The title combines the item name with the script type's display name.
        this.Title = $"Commit {this.ScriptId.ItemName} {this.ScriptTypeName.Value} Script";
        // The switch maps editor mode names to other identifiers, so "sh" becomes "shell" and
        // "sqlserver" becomes "sql". Any value it does not list, such as "powershell", passes
        // through unchanged. The last argument is true when Errors holds at least one entry.
        this.MainContent.Add(
            new Element(
                "form",
                new KnockoutContainer(this)
                {
                    EntryPoint = "CommitScriptPage.Init",
                    InputArguments = (this.ScriptId.ToString(),
                    this.CodeEditorMode.Value switch
                    {
                        "sh" => "shell",
                        "batchfile" => "bat",
                        "python" => "python",
                        "golang" => "go",
                        "perl6" => "perl",
                        "sqlserver" => "sql",
                        _ => this.CodeEditorMode.Value
                    },
                    UserConfig.DarkMode,
                    Ajax.GetUrl(CommitAsync),
                    Ajax.GetUrl(DeleteAsync),
                    EditScriptTemporaryFileHelper.GetOriginalScript(this.ScriptId.ToString()),
                    EditScriptTemporaryFileHelper.GetScript(this.ScriptId.ToString()),
                    ScriptEditorHandler.BuildUrl(this.ScriptId, null),
                    this.ScriptId.ItemName, 
                    this.Errors.Value.Length != 0
                    ),
                    Classes = { "flex-popup-editor" }
                }
            )
        );
    }

    [AjaxMethod]
    [WriteExceptionsAsText]
    private static async Task CommitAsync(AhHttpContext context)
    {
        // The same string is parsed as the raft item id and used as the key for the temporary
        // working copy.
        var scriptId = context.Request.QueryString["scriptId"];
        var raftItemId = RaftItemId.Parse(scriptId);
        
        // Writing comes before deleting. If the write throws, the working copy is kept and the
        // exception text is returned to the caller.
        await RaftItems.WriteItemAsync(raftItemId, EditScriptTemporaryFileHelper.GetScript(scriptId));

        EditScriptTemporaryFileHelper.DeleteWorkingScript(scriptId);
    }

    [AjaxMethod]
    [WriteExceptionsAsText]
    private static Task DeleteAsync(AhHttpContext context)
    {
        // Only the working copy is removed; the stored raft item is left as it is.
        var scriptId = context.Request.QueryString["scriptId"];
        EditScriptTemporaryFileHelper.DeleteWorkingScript(scriptId);

        return Task.CompletedTask;
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("~/pages/scripts/commitscriptpage.cs.css"));
        this.IncludeClientResource(new JavascriptResource("~/pages/scripts/commitscriptpage.cs.js"));

        // The dark-mode stylesheet is added after the base stylesheet.
        if (this.IsDarkModeEnabled)
        {
            this.IncludeClientResource(new StylesheetResource("~/pages/scripts/commitscriptpage.cs.darkmode.css"));
        }
    }

    public static string BuildUrl(RaftItemId scriptId)
    {
        return HttpArgumentProvider.BuildUrl<CommitScriptPage>(Arg("ScriptId", scriptId));
    }
}
