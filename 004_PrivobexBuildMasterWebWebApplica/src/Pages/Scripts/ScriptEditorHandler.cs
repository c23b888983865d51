/*
 * Handles a request to open a raft item by redirecting to the right editor, or streams the item
 * back when it is a binary file. Text templates, Dockerfiles and scripts in a language other than
 * OtterScript go to EditScriptPage2. OtterScript scripts and every other item type go through
 * redirectOtterScript. That method first creates a missing item as empty, after checking the
 * manage privilege. It sends application plans that begin with a template header to the template
 * editor. Otherwise it chooses the visual or text editor from the working copy's content.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.OtterScriptEditor;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts;

[CanonicalUrl("/scripts/edit-script")]
internal sealed class ScriptEditorHandler : SimpleAsyncHandler, IPrivilegesValidator
{
    [RaftItemIdQueryStringArgument]
    public RaftItemId ScriptId { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public string? Version { get; set; }

    /// <summary>
    /// With no version given, the Version argument is passed as null.
    /// </summary>
    public static string BuildUrl(RaftItemId scriptId, string? version = null)
    {
        return HttpArgumentProvider.BuildUrl<ScriptEditorHandler>(
            Arg(nameof(ScriptId), scriptId),
            Arg(nameof(Version), version)
        );
    }

    protected override async Task ProcessRequestAsync(AhHttpContext context)
    {
        // Binary files are the only type streamed here, and ValidatePrivileges checks the view
        // privilege for them alone.
        if (ScriptId.ItemType == RaftItemType.BinaryFile)
        {
            var scriptInfo = RaftItems.GetItem(ScriptId);
            if (!scriptInfo.Exists)
                throw new HttpException(404, "The specified raft item was not found.");

            using var stream = scriptInfo.Item.OpenRead();
            // Sent as a generic octet-stream download named after the item.
            await context.Response.TransmitStreamAsync(stream, ScriptId.ItemName, "application/octet-stream");
        }
        else if (ScriptId.ItemType == RaftItemType.TextTemplate)
        {
            context.Response.Redirect(EditScriptPage2.BuildUrl(ScriptId));
            return;
        }
        else if (ScriptId.ItemType == RaftItemType.Dockerfile)
        {
            context.Response.Redirect(EditScriptPage2.BuildUrl(ScriptId));
            return;
        }
        else if (ScriptId.ItemType == RaftItemType.Script)
        {
            var script = Scripting.GetScriptInfo(ScriptId);

            // A script with no resolved language also fails this comparison, so it opens in the
            // text editor.
            if (script.Language?.LanguageName != "OtterScript")
            {
                context.Response.Redirect(EditScriptPage2.BuildUrl(ScriptId));
                return;
            }
            else
            {
                redirectOtterScript(context, ScriptId);
                return;
            }
        }
        else
        {
            redirectOtterScript(context, ScriptId);
            return;
        }
    }

    private void redirectOtterScript(AhHttpContext context, RaftItemId scriptId)
    {
        var scriptInfo = RaftItems.GetItem(scriptId);

        if (!scriptInfo.Exists)
        {
            // Creating the item needs the manage privilege for its application. The item is
            // written empty and then reloaded, so the code below works on an existing item.
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Scripts_ManageScripts, applicationId: scriptId.ApplicationId);
            RaftItems.WriteItem(scriptId, string.Empty);
            scriptInfo = RaftItems.GetItem(scriptId);
        }

        if (scriptInfo.Item.ItemType == RaftItemType.OtterScript)
        {
            // The template header is checked only for plans that belong to an application, never
            // for global ones.
            if (scriptInfo.ApplicationId.IsNotGlobal)
            {
                using var reader = scriptInfo.Item.OpenTextReader();
                var firstLine = reader.ReadLine();
                // A plan whose first line names a template, such as "##AH:ScriptTemplate=X", opens
                // in the template editor; an empty name after the marker falls through to the plan
                // editors.
                if (firstLine != null && firstLine.StartsWith("##AH:ScriptTemplate="))
                {
                    var templateName = firstLine.Substring("##AH:ScriptTemplate=".Length);
                    if (templateName.Length > 0)
                    {
                        context.Response.Redirect(EditScriptTemplatePage.BuildUrl(scriptInfo.ApplicationId, scriptInfo.RaftItemId));
                        return;
                    }
                }
            }
        }

        var workingScript = EditScriptTemporaryFileHelper.GetScript(scriptId.ToString());
        // A working copy that is null, empty, whitespace only, or that starts with
        // "##AH:UseVisualMode" opens the visual plan editor; any other content opens the text
        // editor.
        if (string.IsNullOrWhiteSpace(workingScript) || workingScript.StartsWith("##AH:UseVisualMode"))
        {
            context.Response.Redirect(VisualPlanEditor2Page.BuildUrl(scriptInfo.RaftItemId));
        }
        else
        {
            context.Response.Redirect(EditScriptPage2.BuildUrl(scriptInfo.RaftItemId));
        }
    }

    /// <summary>
    /// Builds the key and value pairs that BuildUrl turns into query string arguments.
    /// </summary>
    private static KeyValuePair<string, object?> Arg(string key, object? value) => new(key, value);

    /// <summary>
    /// Binary files, which are streamed back here, need the view privilege of their application;
    /// creating a missing item checks its own privilege.
    /// </summary>
    public void ValidatePrivileges()
    {
        if (ScriptId.ItemType == RaftItemType.BinaryFile)
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Scripts_ViewScripts, applicationId: ScriptId.ApplicationId);
    }
}
