/*
 * Shows a modal form that renames a plan, module, script, text template or Dockerfile and writes
 * the change back to its raft. The name field's server validation and the save button both pass
 * the typed name through the local WithExtension helper, so the checks run on the same name that
 * gets saved. On save, the item's source is read again. A module whose only template carries the
 * old name has that template renamed in its text. The raft then either renames the item in place
 * or writes a new item and deletes the old one, and commits as the current user. Any working copy
 * kept under the old id is then dropped and the modal closes.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Privobex.BuildMaster.Extensibility.RaftRepositories;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Parser.Processor;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts;

[ModalPage(MinimumWidth = 600, MinimumHeight = 400)]
[CanonicalUrl("/scripts/rename")]
[PageTitle("Rename Script")]
[SecuredTaskRequired(BuildMasterSecuredTask.Scripts_ManageScripts)]
internal sealed class RenameScriptPage : BuildMasterSimplePage, ISecuredByApplication
{
    public static string BuildUrl(RaftItemId scriptId)
    {
        return HttpArgumentProvider.BuildUrl<RenameScriptPage>(
            Arg("ScriptId", scriptId)
        );
    }

    [RaftItemIdQueryStringArgument]
    public RaftItemId ScriptId { get; set; }

    protected override FauxMasterPage FauxMasterPage => FauxMasterPages.PopupWindowPage;
    public int? ApplicationId => ScriptId.ApplicationId;
    /// <summary>
    /// Gives ISecuredByApplication the script's own application.
    /// </summary>
    ApplicationId ISecuredByApplication.ApplicationId => this.ScriptId.ApplicationId;

    protected override async Task CreateChildControlsAsync()
    {
        // Loading the item here turns an unknown id into a 404 before any control is built; the
        // click handler loads it again at save time.
        var scriptInfo = await RaftItems.GetItemAsync(this.ScriptId);
        if (!scriptInfo.Exists)
            throw new HttpException(404, "Invalid script ID.");

        var raftItem = scriptInfo.Item;

        // Adds ".ps1" or ".sh" only for the Script type, and only when the current name ends in
        // that extension and the new one does not, ignoring case. For example, "Deploy.PS1"
        // renamed to "Build" gives "Build.ps1", and "Build.ps1" stays as it is. Other item types
        // return the name unchanged.
        string WithExtension(string newName)
        {
            if (ScriptId.ItemType == RaftItemType.Script)
            {
                if (ScriptId.ItemName.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase) && !newName.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase))
                    newName += ".ps1";

                if (ScriptId.ItemName.EndsWith(".sh", StringComparison.OrdinalIgnoreCase) && !newName.EndsWith(".sh", StringComparison.OrdinalIgnoreCase))
                    newName += ".sh";
            }
            return newName;
        }

        var txtName = new AhTextInput
        {
            Required = true,
            ServerValidate = val =>
            {
                // Starts as a failure, so an item type that matches none of the branches below
                // cannot pass validation.
                var res = new ValidationResults(false, "Unable to validate script name");

                if (ScriptId.ItemType == RaftItemType.OtterScript)
                    res = CommonNameValidator.Plan(val);
                else if (ScriptId.ItemType == RaftItemType.Module)
                    res = CommonNameValidator.Module(val);
                else if (ScriptId.ItemType == RaftItemType.Script)
                    res = CommonNameValidator.Script(val);
                else if (ScriptId.ItemType == RaftItemType.TextTemplate)
                    res = CommonNameValidator.TextTemplate(val);
                else if (ScriptId.ItemType == RaftItemType.Dockerfile)
                    res = CommonNameValidator.Dockerfile(val);

                if (!res.IsValid)
                    return res;

                // A script keeps its extension on save, so the checks below look at the name that
                // will be saved.
                val = WithExtension(val);

                // Global items are named with a "global::" prefix, so both the parse and the
                // duplicate lookup below use the prefixed name.
                if (ScriptId.ApplicationId.IsGlobal)
                    val = "global::" + val;

                // A null result means the name cannot form a valid item id for this type and
                // application.
                var newRaftItemId = RaftItemId.TryParse(ScriptId.ItemType, ScriptId.ApplicationId, val);
                if (newRaftItemId == null)
                    return new ValidationResults(false, "invalid script name");

                var existingRaftItemInfo = RaftItems.GetItem(ScriptId.ItemType, ScriptId.ApplicationId, val);
                // A null lookup result counts as no conflict, the same as an item that does not
                // exist.
                if (existingRaftItemInfo?.Exists == true)
                    return new ValidationResults(false, $"A {ScriptId.ItemType} with that name already exists.");

                // The bool converts to a passing result.
                return true;
            }
        };

        var btnSave = new PostBackButtonLink
        {
            InnerText = "Rename Script",
            ClickAsync = async () =>
            {
                var newName = WithExtension(txtName.Value);

                // Reloaded at click time so the source that is written is the item's current
                // content.
                var scriptInfo = await RaftItems.GetItemAsync(this.ScriptId);

                // Global items open their raft by raft id; application items open that
                // application's raft.
                var raft = ScriptId.ApplicationId.IsGlobal
                    ? await Factory.CreateRaftAsync(ScriptId.RaftId)
                    : await Factory.CreateApplicationRaftAsync(ScriptId.ApplicationId);

                // The finally block disposes the raft whether the write, the rename, the delete or
                // the commit throws.
                try
                {
                    var sourceCode = scriptInfo.Item.ReadAllText();

                    if (ScriptId.ItemType == RaftItemType.Module)
                    {
                        var moduleScript = Compiler.CompileText(sourceCode);

                        // Rewrites only a module that parses and holds exactly one template named
                        // after the item. For example, a module "Setup" with one template "Setup"
                        // becomes template newName. In any other case the source is saved
                        // unchanged.
                        if (moduleScript.Script != null && moduleScript.Script.Templates.Count == 1 && moduleScript.Script.Templates.TryGetValue(ScriptId.ItemName, out var namedTemplate))
                        {
                            using var sw = new StringWriter();
                            var coder = new ScriptWriter(sw);

                            // Writes the module's top-level statements back out with one template
                            // that keeps the original parameters and body under the new name.
                            new ScopedStatementBlock(moduleScript.Script.Statements, [new NamedTemplate(newName, namedTemplate.Parameters.Values, namedTemplate.Body)]).Write(coder);

                            sourceCode = sw.ToString();
                        }
                    }

                    if (raft is DatabaseRaftRepository2 database2)
                    {
                        //database rafts write the source code under the old name, then rename it
                        await raft.WriteRaftItemAsync(ScriptId.ItemType, ScriptId.ItemName, sourceCode);
                        await database2.RenameRaftItemAsync(ScriptId.ItemType, ScriptId.ItemName, newName);
                    }
                    else
                    {
                        //other rafts write source code to new name, then delete old name
                        await raft.WriteRaftItemAsync(ScriptId.ItemType, newName, sourceCode);
                        await raft.DeleteRaftItemAsync(ScriptId.ItemType, ScriptId.ItemName);
                    }

                    // Runs only after both the write and the rename or delete succeed; an
                    // exception skips the commit and leaves the modal open.
                    await raft.CommitAsync(User.UserInfo);

                    // The working copy is keyed by the old id string, which no longer names an
                    // item after the rename.
                    if (EditScriptTemporaryFileHelper.GetWorkingScript(ScriptId.ToString()) != null)
                        EditScriptTemporaryFileHelper.DeleteWorkingScript(ScriptId.ToString());

                    CloseModalWindow(true);
                }
                finally
                {
                    raft?.Dispose();
                }
            }
        };

        this.MainContent.Add(
            new FlexPopupEditor(
                new ContentContainer(
                    InfoBox.Warning(new P("Renaming a script may cause deployment failures.  You will need to reconfigure your targets in each stage of your release pipeline where this script was used.")),
                    new SlimFormField("Current name", ScriptId.ItemName),
                    new SlimFormField("Rename to", txtName)
                ),
                new FlexActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink { InnerText = "Cancel" }
                )
            )
        );
    }

    protected override void AddSideBySideResources()
    {
        // The stylesheet is registered before the base resources are added.
        this.IncludeClientResource(new StylesheetResource("/pages/scripts/renamescriptpage.cs.css"));

        base.AddSideBySideResources();
    }

}
