/*
 * Modal page that creates or edits an OtterScript item through a script-template editor chosen by
 * name. Without a raft item id, it builds a fresh editor from the ScriptTemplate argument. With
 * one, it compiles the stored script, requires a "ScriptTemplate=" header and only action
 * statements, stops if an uncommitted draft exists, and binds the editor to those statements. Save
 * and "Edit as OtterScript" both write editor.CreateScript() to the item, and the second then
 * redirects to the conversion page. Failures go through Error, which shows an info box and
 * optionally a link to edit the item as plain OtterScript.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Pages.OtterScriptEditor;
using Privobex.BuildMaster.Web.WebApplication.Pages.Scripts.ScriptTemplates;
using Privobex.BuildMaster.Web.Security;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Parser;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts;

[ModalPage, CanonicalUrl("/scripts/edit-template")]
[SecuredTaskRequired(BuildMasterSecuredTask.Scripts_ManageScripts)]
internal sealed class EditScriptTemplatePage : BuildMasterSimplePage, ISecuredByApplication
{
    /// <summary>
    /// Required; in edit mode the item must belong to this application.
    /// </summary>
    [IdQueryStringArgument]
    public ApplicationId ApplicationId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? ScriptTemplate { get; set; }
    [RaftItemIdQueryStringArgument(IsOptional = true)]
    public RaftItemId? RaftItemId { get; set; }

    /// <summary>
    /// This overload opens the page in create mode; the overload below opens an existing item in
    /// edit mode.
    /// </summary>
    public static string? BuildUrl(ApplicationId applicationId, string scriptTemplate) => HttpArgumentProvider.BuildUrl<EditScriptTemplatePage>(
        Arg(nameof(ApplicationId), applicationId),
        Arg(nameof(ScriptTemplate), scriptTemplate)
    );

    public static string? BuildUrl(ApplicationId applicationId, RaftItemId raftItemId) => HttpArgumentProvider.BuildUrl<EditScriptTemplatePage>(
        Arg(nameof(ApplicationId), applicationId),
        Arg(nameof(RaftItemId), raftItemId)
    );

    protected override async Task CreateChildControlsAsync()
    {
        try
        {
            var txtName = new AhTextInput
            {
                Required = true,
                ServerValidate = val =>
                {
                    // A new name is rejected when an OtterScript item with that name already
                    // exists in the default raft for this application. The input is only rendered
                    // in create mode.
                    if (RaftItems.GetItem(new RaftItemId(RaftId.DefaultRaftId, this.ApplicationId, RaftItemType.OtterScript, val)).Exists)
                        return new ValidationResults(false, "A script with this name already exists.");

                    return true;
                }
            };

            ScriptTemplateEditor? editor;
            if (this.RaftItemId == null)
            {
                editor = await this.InitializeEditorAsync(this.ScriptTemplate);
                // InitializeEditorAsync has already added an error box when it returns null.
                if (editor == null) return;

                txtName.Value = editor.DefaultScriptName;
            }
            else
            {
                this.Title = "Edit " + this.RaftItemId.ItemName;

                var raftItem = RaftItems.GetItem(this.RaftItemId);
                // An item id from another application gets the same 404 as a missing item.
                if (this.RaftItemId.ApplicationId != this.ApplicationId || !raftItem.Exists)
                {
                    this.Error($"Script {this.RaftItemId} not found.");
                    this.Context.Response.StatusCode = 404;
                    return;
                }

                using (var stream = raftItem.Item.OpenRead())
                {
                    var conReader = Compiler.Compile(stream);
                    var scriptTemplateHeader = conReader.AdditionalHeaders.FirstOrDefault(h => h.StartsWith("ScriptTemplate="));
                    // The item qualifies as a template only if it parsed, every top-level
                    // statement is an ActionStatement, and a ScriptTemplate= header names the
                    // editor. Otherwise the page shows the parse errors or a generic message.
                    if (conReader.Script == null || conReader.Script.Statements.Any(s => s is not ActionStatement) || scriptTemplateHeader == null)
                    {
                        if (!conReader.Errors.IsEmpty)
                        {
                            this.Error(new SimplePageControl(
                                new P("There were errors loading the script:"),
                                new Ul(conReader.Errors.Select(e => new Li("* " + e.Message)))
                            ), true);
                        }
                        else
                        {
                            // The OtterScript link is offered only when the script parsed, since
                            // in that case it failed only the template shape check.
                            this.Error("Script cannot be edited as a script template", conReader.Script != null);
                        }
                        return;
                    }

                    // The template editor would work from the committed item while a draft from
                    // the OtterScript editor exists, so the page stops and tells the user how to
                    // resolve the draft first.
                    if (EditScriptTemporaryFileHelper.GetWorkingScript(this.RaftItemId.ToString()) != null)
                    {
                        this.MainContent.Add(new InfoBox(
                            InfoBoxType.Blocking,
                            new P("There is currently a draft of this script template, which likely means that it was edited as OtterScript, but the changes were never committed."),
                            new P("To revert the draft, click [Edit as OtterScript] > [Review Changes] > [Undo]. You can also commit the changes, and edit this as OtterScript going forward."),
                            new FlexActionButtonContainer(
                                new ButtonLink(VisualPlanEditor2Page.BuildUrl(this.RaftItemId), "Edit as OtterScript").ToPopUpLink(true),
                                new CloseModalButtonLink()
                            )
                        ));
                        return;
                    }

                    // For a header "ScriptTemplate=CreateDotNetBuildEditor" this yields
                    // "CreateDotNetBuildEditor", which TryGetEditor then resolves as a type name.
                    var scriptTemplate = scriptTemplateHeader["ScriptTemplate=".Length..];
                    // The shape check above ensured every statement is an ActionStatement, so this
                    // cast cannot fail.
                    var statements = conReader.Script.Statements.Cast<ActionStatement>().ToArray();

                    editor = await this.InitializeEditorAsync(scriptTemplate);
                    if (editor == null) return;

                    // BindToStatements returns false when the stored statements don't fit this
                    // editor; the user is then pointed to plain OtterScript editing.
                    if (!editor.BindToStatements(statements))
                    {
                        this.Error($"Script cannot be edited with template editor {scriptTemplate}.", true);
                        return;
                    }
                }
            }

            // Uses the editor's DisplayName attribute when present, otherwise the class name.
            var editorDisplayName = (editor.GetType().GetCustomAttribute<System.ComponentModel.DisplayNameAttribute>()?.DisplayName)
                ?? editor.GetType().Name;

            this.Title = (this.RaftItemId == null ? "Create" : "Edit") + " \"" + editorDisplayName + "\" Script Template";
            // Edit mode shows the fixed name with a rename link; create mode shows the validated
            // name input.
            var scriptNameControl = this.RaftItemId != null
                ? new SimplePageControl
                (
                    this.RaftItemId.ItemName + " [",
                    new A(RenameScriptPage.BuildUrl(this.RaftItemId), "rename"),
                    "]"
                )
                : txtName;

            this.MainContent.Add(
                editor.CreateDescriptionControl(),
                new SlimFormField("Script name:", scriptNameControl) { Category = "General" },
                editor.CreateEditorControl(),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new PostBackButtonLink("Edit as OtterScript (Advanced)", () =>
                        {
                            // This button has CausesValidation = false, so in create mode the
                            // typed name is used without the duplicate-name check.
                            var raftItemId = this.RaftItemId ?? new RaftItemId(RaftId.DefaultRaftId, this.ApplicationId, RaftItemType.OtterScript, txtName.Value);

                            // The script is written before the redirect so the conversion page
                            // finds the generated OtterScript in the item.
                            RaftItems.WriteItem(raftItemId, editor.CreateScript());

                            this.Context.Response.Redirect(ConvertScriptTemplatePage.BuildUrl(raftItemId));
                        }) { Hollow = true, Color = ButtonColor.Gray, CausesValidation = false }
                    ),
                    new PostBackButtonLink("Save", () =>
                    {
                        // In create mode the name has passed the duplicate check, because Save
                        // causes validation.
                        var raftItemId = this.RaftItemId ?? new RaftItemId(RaftId.DefaultRaftId, this.ApplicationId, RaftItemType.OtterScript, txtName.Value);

                        RaftItems.WriteItem(raftItemId, editor.CreateScript());
                        this.CloseModalWindow();
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
        catch (Exception ex)
        {
            // Exceptions from compiling, editor creation or initialization land here; the
            // OtterScript link only appears in edit mode.
            this.Error("An error occurred loading this script template: " + ex.Message, true);
        }
    }

    /// <summary>
    /// Resolves the editor by name, registers its client resources and initializes it. It returns
    /// null after rendering an error, so callers only need to stop.
    /// </summary>
    private async Task<ScriptTemplateEditor?> InitializeEditorAsync(string? scriptTemplate)
    {
        if (!TryGetEditor(scriptTemplate, out var editor))
        {
            this.Error($"Script template {scriptTemplate} not found.", this.RaftItemId != null);
            return null;
        }

        this.IncludeClientResources(editor.GetClientResources());

        // These build editors need a Git repository connection; every other editor is initialized
        // with the application id.
        if (editor is CreateDotNetBuildEditor or CreateNuGetBuildEditor or CreatePythonBuildEditor or CreateMavenBuildEditor)
        {
            if (!TryGetGitConnection(out var conn))
            {
                this.Error("This application has no Git Repository connections.");
                return null;
            }

            await editor.InitializeAsync(this, conn);
        }
        else
        {
            await editor.InitializeAsync(this, this.ApplicationId);
        }

        return editor;
    }

    private bool TryGetGitConnection([NotNullWhen(true)] out WebApplication.Git.GitConnection? conn)
    {
        // Picks the first connection whose cached data includes a default branch; connections
        // without one are ignored.
        conn = WebApplication.Git.GitConnection.GetConnections(this.ApplicationId).Where(c => c.AhCache?.DefaultBranch != null).FirstOrDefault();
        return conn != null;
    }

    private static bool TryGetEditor(string? editorName, [NotNullWhen(true)] out ScriptTemplateEditor? editor)
    {
        editor = null;

        // The name is resolved inside the ScriptTemplateEditor namespace, e.g.
        // "CreateNuGetBuildEditor" becomes that namespace plus ".CreateNuGetBuildEditor". An
        // unknown name gives false, and with no assembly qualifier Type.GetType searches only the
        // calling assembly and the core library.
        var type = Type.GetType(typeof(ScriptTemplateEditor).Namespace + "." + editorName, false);
        if (type == null)
            return false;

        // Needs a public parameterless constructor. A type that is not a ScriptTemplateEditor
        // makes this cast throw, and the outer catch in CreateChildControlsAsync reports it.
        editor = (ScriptTemplateEditor?)Activator.CreateInstance(type);
        return editor != null;
    }

    private void Error(string message, bool editAsOtterScriptButton = false) => this.Error(new P(message), editAsOtterScriptButton);
    private void Error(object message, bool editAsOtterScriptButton = false)
    {
        // The link exists only in edit mode, and the Visible flag decides whether its container is
        // shown.
        var editAsOtterScriptLink = this.RaftItemId != null
            ? new ButtonLink(ConvertScriptTemplatePage.BuildUrl(this.RaftItemId), "Edit as OtterScript") { Hollow = true, Color = ButtonColor.Gray }
            : null;

        this.MainContent.Add(
            InfoBox.Error(
                message,
                new ActionButtonContainer(editAsOtterScriptLink) { Visible = editAsOtterScriptButton }
            ),
            new ActionButtonContainer(
                new CloseModalButtonLink()
            )
        );
    }
}
