/*
 * Shared base for popup pages that edit a single script. It reads the raft item id and an optional
 * read-only flag from the query string, and ties page security to the item's application. From the
 * item type it works out a display name, an editor syntax mode and, for OtterScript items only, a
 * list of compile errors. Those errors come from the uncommitted draft when one exists, otherwise
 * from the stored item. Derived pages get the Monaco editor and knockout mapping resources through
 * IncludePageClientResources.
 */
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts;

internal abstract class EditScriptPageBase : BuildMasterSimplePage, ISecuredByApplicationShim
{
    [RaftItemIdQueryStringArgument]
    public RaftItemId ScriptId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public bool ReadOnly { get; set; }

    /// <summary>
    /// True only for Dockerfile items whose name ends with "Dockerfile" in any case, e.g.
    /// "api.dockerfile"; other Dockerfile items fall to the unknown branch in ScriptTypeName and
    /// CodeEditorMode.
    /// </summary>
    protected bool IsDockerfile => this.ScriptId.ItemType == RaftItemType.Dockerfile &&
        this.ScriptId.ItemName.EndsWith("Dockerfile", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Security checks use the application of the script being edited, which comes from the raft
    /// item id.
    /// </summary>
    int? ISecuredByApplicationShim.ApplicationId => this.ApplicationId;
    protected int? ApplicationId => this.ScriptId.ApplicationId;

    protected override Privobex.Web.PageFree.FauxMasterPage FauxMasterPage => FauxMasterPages.PopupWindowPage;

    /// <summary>
    /// Manage rights are never granted in ReadOnly mode, even to a user who holds Scripts_ManageScripts.
    /// </summary>
    protected bool CanManage => !ReadOnly && UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Scripts_ManageScripts, null, this.ApplicationId);

    /// <summary>
    /// Because the property is expression-bodied, every read builds a new Lazy, so two separate
    /// reads of ScriptInfo.Value run GetScriptInfo twice.
    /// </summary>
    protected Lazy<ScriptInfo?> ScriptInfo => new Lazy<ScriptInfo?>(() => Scripting.GetScriptInfo(ScriptId));
    /// <summary>
    /// Several raft types map to "OtterScript", and Errors keys on that exact string, so changing a
    /// label here changes which items get compiled. Types outside the listed cases throw only when
    /// Value is read.
    /// </summary>
    protected Lazy<string?> ScriptTypeName => new Lazy<string?>(() => this.ScriptId.ItemType switch
    {
        RaftItemType.TextTemplate => "Text Template",
        RaftItemType.Dockerfile => this.IsDockerfile ? "Dockerfile" : "Unknown",
        RaftItemType.Script => this.ScriptInfo.Value?.Language?.LanguageName ?? "Unknown",
        RaftItemType.OtterScript => "OtterScript",
        RaftItemType.ExecutionPlans => "OtterScript",
        RaftItemType.Module => "OtterScript",
        RaftItemType.ScriptTemplates => "OtterScript",
        _ => throw new InvalidOperationException("Can only edit Script and TextFile types")
    });

    /// <summary>
    /// Text templates get null, which gives the editor no syntax mode; Script items use their
    /// language's syntax name.
    /// </summary>
    protected Lazy<string?> CodeEditorMode => new Lazy<string?>(() => this.ScriptId.ItemType switch
    {
        RaftItemType.TextTemplate => null,
        RaftItemType.Dockerfile => this.IsDockerfile ? "dockerfile" : "unkown",
        RaftItemType.Script => this.ScriptInfo.Value?.Language?.SyntaxName ?? "unknown",
        RaftItemType.OtterScript => "otterscript",
        RaftItemType.ExecutionPlans => "otterscript",
        RaftItemType.Module => "otterscript",
        RaftItemType.ScriptTemplates => "otterscript",
        _ => throw new InvalidOperationException("Can only edit Script and TextFile types")
    });

    protected Lazy<EditScriptTemporaryFileHelper.EditScriptErrorInfo[]> Errors => new Lazy<EditScriptTemporaryFileHelper.EditScriptErrorInfo[]>(() =>
    {
        // Non-OtterScript items are never compiled and report no errors.
        if (this.ScriptTypeName.Value != "OtterScript")
            return [];

        try
        {

            // GetScript returns the working draft when present, so the errors match the text the
            // user is editing rather than the committed item.
            var compiled = Privobex.ExecutionEngine.Parser.Compiler.CompileText(EditScriptTemporaryFileHelper.GetScript(this.ScriptId.ToString()));
            return compiled.Errors
                .Select(e => (EditScriptTemporaryFileHelper.EditScriptErrorInfo)e!)
                .ToArray();

        }
        catch (Exception ex)
        {
            // A compile exception becomes one Error entry with no line number or location, so
            // callers always receive an array.
            return new EditScriptTemporaryFileHelper.EditScriptErrorInfo[]
            {
                    new EditScriptTemporaryFileHelper.EditScriptErrorInfo
                    {
                        Level = ExecutionEngine.ScriptErrorLevel.Error,
                        Message = ex.Message
                    }
            };
        }
    });

    protected override void IncludePageClientResources()
    {
        // Base resources come first, followed by the knockout mapping plugin and the Monaco
        // stylesheet and script.
        base.IncludePageClientResources();
        this.IncludeClientResource(Privobex.Web.ClientResources.PrivobexLibWebCR.knockout_mapping);
        this.IncludeClientResource(WebApplication.Resources.WebResources.Monaco.monacoCss);
        this.IncludeClientResource(WebApplication.Resources.WebResources.Monaco.monacoJs);
    }
}
