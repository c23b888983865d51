/*
 * Renders the script's saved working copy as a list of statement blocks. The text is compiled
 * first. Compile errors, or no script at all, switch the page to an error list that links to the
 * text editor. Each top-level statement becomes a block headed by its type name. For users who may
 * manage scripts, each block gets a remove postback. That postback rebuilds the working copy from
 * the remaining statements and the script's templates, saves it, and redirects here so the page
 * renders again from the saved copy.
 */
using System.IO;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Scripts;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Parser;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.OtterScriptEditor;

/// <summary>
/// The visual OtterScript editor: the plan's working copy as nested blocks, one per statement, each named by its
/// <see cref="OsveStatementType"/>; a block can be removed (the working copy is saved without it), and the plan
/// opens in the text editor from here. A plan that doesn't parse shows its errors with their lines.
/// </summary>
[CanonicalUrl("/osve")]
[SecuredTaskRequired(BuildMasterSecuredTask.Scripts_ManageScripts)]
internal sealed class VisualPlanEditor2Page : EditScriptPageBase
{
    public static string BuildUrl(RaftItemId scriptId) => HttpArgumentProvider.BuildUrl<VisualPlanEditor2Page>(Arg("ScriptId", scriptId));

    protected override void CreateChildControls()
    {
        this.Title = "Edit " + this.ScriptId.ItemName + " (visual)";
        var id = this.ScriptId.ToString();
        // The working copy is read from the temporary file for this script id, so unsaved text
        // edits show up here.
        var compiled = Compiler.CompileText(EditScriptTemporaryFileHelper.GetScript(id));
        var textEditor = new ButtonLink(EditScriptPage2.BuildUrl(this.ScriptId), "Edit as Text") { Hollow = true, Color = ButtonColor.Gray };

        // A missing script and a non-empty error list are handled alike. Each error shows its line
        // number, or "?" when it has none.
        if (compiled.Script == null || !compiled.Errors.IsEmpty)
        {
            this.MainContent.Add(
                InfoBox.Error(
                    new P("The plan cannot be shown visually until these errors are fixed:"),
                    new Ul(compiled.Errors.Select(e => new Li($"Line {e.LineNumber?.ToString() ?? "?"}: {e.Message}")))
                ),
                new ActionButtonContainer(textEditor)
            );
            return;
        }

        // This is a mutable copy of the top-level statements, and every remove closure shares it.
        var statements = compiled.Script.Statements.ToList();
        var blocks = new Div { Class = "osve-plan" };
        if (statements.Count == 0)
            blocks.Controls.Add(new P(new I("This plan has no statements yet; add them in the text editor.")));
        for (int i = 0; i < statements.Count; i++)
        {
            // Copies the loop variable because each lambda needs its own index. Capturing i itself
            // would make every button see the value i has when the loop ends.
            int index = i;
            blocks.Controls.Add(CreateBlock(statements[i], this.CanManage ? new PostBackButtonLink("remove", () =>
            {
                // Removes from the list built for this request. The redirect that follows means no
                // second removal ever works on the already-shortened list.
                statements.RemoveAt(index);
                // Templates are written back along with the statements, so removing a statement
                // keeps the script's templates.
                EditScriptTemporaryFileHelper.SaveWorkingScript(id, ToOtterScript(new ScopedStatementBlock(statements, compiled.Script.Templates.Values)));
                this.Context.Response.Redirect(BuildUrl(this.ScriptId));
            }) { Hollow = true, Color = ButtonColor.Gray } : null));
        }

        this.MainContent.Add(
            blocks,
            new ActionButtonContainer(textEditor, new CloseModalButtonLink())
        );
    }

    private static Div CreateBlock(Statement statement, ISimpleControl? removeButton)
    {
        var type = GetStatementType(statement);
        var block = new Div(
            new Div(new B(type), " ", removeButton) { Class = "osve-heading" },
            new Element("pre", ToOtterScript(statement))
        ) { Class = "osve-statement" };
        // The statement type is also set as a data attribute on the block element.
        block.Attributes["data-osve-type"] = type;
        return block;
    }

    /// <summary>The editor's name for the kind of statement.</summary>
    internal static string GetStatementType(Statement statement) => statement switch
    {
        ActionStatement => OsveStatementType.ActionStatement,
        AssignVariableStatement => OsveStatementType.AssignVariableStatement,
        AwaitStatement => OsveStatementType.AwaitStatement,
        CallTemplateStatement => OsveStatementType.CallTemplateStatement,
        FailStatement => OsveStatementType.FailStatement,
        ThrowStatement => OsveStatementType.ThrowStatement,
        LogStatement => OsveStatementType.LogStatement,
        TryStatement => OsveStatementType.TryCatchBlock,
        IterationBlockStatement or ContextIterationStatement => OsveStatementType.ForEachBlock,
        PredicateStatement => OsveStatementType.IfElseBlock,
        _ => OsveStatementType.GeneralBlock
    };

    /// <summary>
    /// A single statement is wrapped in its own block so that both overloads share one writer path.
    /// </summary>
    private static string ToOtterScript(Statement statement) => ToOtterScript(new ScopedStatementBlock(statement));
    private static string ToOtterScript(ScopedStatementBlock block)
    {
        using var text = new StringWriter();
        // The block writes its OtterScript text into the StringWriter, and the whole buffer is
        // returned.
        block.Write(new ScriptWriter(text));
        return text.ToString();
    }
}
