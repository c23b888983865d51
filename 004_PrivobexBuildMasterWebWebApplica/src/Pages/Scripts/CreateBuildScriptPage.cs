/*
 * Provides a modal form that creates a new, nearly empty script-like raft item. Query arguments
 * can preselect the item type, the folder path, the raft and the application. A type dropdown
 * lists the installed script languages by file extension, together with the fixed kinds Text
 * Template, Dockerfile, OtterScript and OtterScript Module. Validation of the name and the OK
 * postback both use the dropdown's selected value to decide the item type, the name validator and
 * the file extension. On success the item is written, with starter content for modules and for
 * Dockerfiles, and the modal closes and refreshes its parent.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication;
using Privobex.ExecutionEngine;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using BM = Privobex.BuildMaster.ApplicationId;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts;

internal sealed class CreateBuildScriptPage
{
    /// <summary>
    /// Forwards to AddScriptPage with no path, a default raft and only the application id.
    /// </summary>
    internal static string BuildUrl(BM applicationId) => AddScriptPage.BuildUrl(null, default, applicationId: applicationId);
}

[ModalPage]
[CanonicalUrl("/scripts/create")]
[SecuredTaskRequired(BuildMasterSecuredTask.Scripts_ManageScripts)]
internal sealed class CreateScriptPage : BuildMasterSimplePage, ISecuredByApplication
{
    /// <summary>
    /// Supplying itemType and extension preselects the type, so the Type field stays hidden.
    /// </summary>
    internal static string BuildUrl(Privobex.Extensibility.RaftRepositories.RaftItemType itemType, string path, RaftId raftId, BM? applicationId = null, string extension = null)
        => HttpArgumentProvider.BuildUrl<CreateScriptPage>(
            Arg(nameof(ItemType), itemType),
            Arg(nameof(Path), path),
            Arg(nameof(RaftId), raftId),
            Arg(nameof(ApplicationId), applicationId),
            Arg(nameof(ScriptExtension), extension)
        );

    /// <summary>
    /// Leaves ItemType unset, so the user picks the type from the dropdown.
    /// </summary>
    public static string BuildUrl(string path, RaftId raftId, BM? applicationId = null) => HttpArgumentProvider.BuildUrl<CreateScriptPage>(Arg(nameof(Path), path), Arg(nameof(RaftId), raftId), Arg(nameof(ApplicationId), applicationId));


    [Privobex.Web.HttpArgs.QueryStringArgument(IsOptional = true)]
    public Privobex.Extensibility.RaftRepositories.RaftItemType? ItemType { get; set; }

    [Privobex.Web.HttpArgs.QueryStringArgument(IsOptional = true)]
    public string ScriptExtension { get; set; }

    [Privobex.Web.HttpArgs.QueryStringArgument(IsOptional = true)]
    public string Path { get; set; }

    [IdQueryStringArgument(IsOptional = true)]
    public RaftId RaftId { get; set; }

    [IdQueryStringArgument(IsOptional = true)]
    public BM ApplicationId { get; set; }

    protected override void CreateChildControls()
    {
        // Picks the title and a preselected dropdown value from ItemType. For OtterScript, Module
        // and TextTemplate the enum name matches the option values. For Dockerfile the extension
        // argument is used. For Script the extension is looked up among the languages, and if no
        // language is found nothing is preselected and the Type field is shown.
        string selectedScryptType = null;
        if (this.ItemType == Privobex.Extensibility.RaftRepositories.RaftItemType.OtterScript)
        {
            this.Title = "Create a Blank OtterScript";
            selectedScryptType = this.ItemType.ToString();
        }
        else if (this.ItemType == Privobex.Extensibility.RaftRepositories.RaftItemType.Module)
        {
            this.Title = "Create a Blank OtterScript Module";
            selectedScryptType = this.ItemType.ToString();
        }
        else if (this.ItemType == Privobex.Extensibility.RaftRepositories.RaftItemType.TextTemplate)
        {
            this.Title = "Create a Blank Text Template";
            selectedScryptType = this.ItemType.ToString();
        }
        else if (this.ItemType == Privobex.Extensibility.RaftRepositories.RaftItemType.Dockerfile)
        {
            this.Title = "Create a Blank " + this.ScriptExtension;
            selectedScryptType = this.ScriptExtension;
        }
        else if (this.ItemType == Privobex.Extensibility.RaftRepositories.RaftItemType.Script)
        {
            var scriptLanguage = Scripting.GetLanguageInfo(this.ScriptExtension);
            if (scriptLanguage != null)
            {
                this.Title = $"Create a Blank {scriptLanguage.LanguageName} Script";
                selectedScryptType = scriptLanguage?.FileExtension;
            }
        }
        else
        {
            this.Title = "Create a Blank Script";
        }

        var scriptLanguages = Extensibility.ExtensionsManager.GetScriptLanguages();
        // The list starts with an empty option so that "no type" can be detected. Language options
        // use the file extension, such as ".ps1", as their value; the ".otter" language is left
        // out because OtterScript has its own options. A value that starts with "." therefore
        // always means a plain script.
        var ddlType = new Privobex.Web.Controls.SimpleHtml.Select(
            new Privobex.Web.Controls.SimpleHtml.Option(),
            scriptLanguages.Where(l => l.FileExtension != ".otter").Select(l => new Privobex.Web.Controls.SimpleHtml.Option(l.LanguageName, l.FileExtension)),
            new Privobex.Web.Controls.SimpleHtml.Option("Text Template", "TextTemplate"),
            new Privobex.Web.Controls.SimpleHtml.Option("Dockerfile", "Dockerfile"),
            new Privobex.Web.Controls.SimpleHtml.Option("OtterScript", "OtterScript"),
            new Privobex.Web.Controls.SimpleHtml.Option("OtterScript Module", Privobex.Extensibility.RaftRepositories.RaftItemType.Module.ToString())
        )
        {
            SelectedValue = selectedScryptType
        };

        var ddlRafts = new Privobex.Web.Controls.SimpleHtml.Select(from r in DB.Rafts_GetRafts() select new Privobex.Web.Controls.SimpleHtml.Option(r.Raft_Name, r.Raft_Id.ToString()));

        // A script's name is written with its language's extension, appended when the name typed doesn't end with it.
        string nameToWrite(string name) => ddlType.SelectedValue.StartsWith(".") && !name.EndsWith(ddlType.SelectedValue) ? name + ddlType.SelectedValue : name;

        // The validator requires a type and rejects a name that already exists. The existence
        // check uses the default raft, the page's application and the name with any extension
        // appended. "Dockerfile" maps to the Dockerfile type and an enum name maps to its own
        // type. Anything else maps to Script, so ".ps1" fails enum parsing and becomes Script.
        var txtName = new Privobex.Web.Controls.AhTextInput
        {
            Required = true,
            ServerValidate = val =>
            {
                if (string.IsNullOrEmpty(ddlType.SelectedValue))
                    return new Privobex.Web.ValidationResults(false, "Type is required");

                var existingItem = global::Privobex.BuildMaster.Rafts.RaftItems.GetItem(new RaftItemId(RaftId.DefaultRaftId, this.ApplicationId, ddlType.SelectedValue == "Dockerfile" ? Privobex.Extensibility.RaftRepositories.RaftItemType.Dockerfile : Enum.TryParse<Privobex.Extensibility.RaftRepositories.RaftItemType>(ddlType.SelectedValue, out var value) ? value : Privobex.Extensibility.RaftRepositories.RaftItemType.Script, nameToWrite(val)));
                if (existingItem.Exists)
                {
                    return new Privobex.Web.ValidationResults(false, "A script with this name already exists.");
                }

                // The name rule depends on the type: script, Dockerfile and module rules apply to
                // their own kinds. TextTemplate and OtterScript fall through to the plan rule.
                if (ddlType.SelectedValue.StartsWith("."))
                {
                    return CommonNameValidator.Script(val);
                }
                else if (ddlType.SelectedValue == "Dockerfile")
                {
                    return CommonNameValidator.Dockerfile(val);
                }
                else if (ddlType.SelectedValue == "Module")
                {
                    return CommonNameValidator.Module(val);
                }
                else
                {
                    return CommonNameValidator.Plan(val);
                }
            }
        };

        // A Dockerfile preselection fills in the conventional file name.
        if (selectedScryptType == "Dockerfile")
            txtName.Value = "Dockerfile";

        var btnOk = new Privobex.Web.Controls.ButtonLinks.PostBackButtonLink(this.Title, () =>
        {
            // Uses the same mapping as the validator, so the type that was checked is the type
            // that gets written. The parse only runs after validation has required a non-empty
            // value.
            var type = ddlType.SelectedValue.StartsWith(".")
            ? Privobex.Extensibility.RaftRepositories.RaftItemType.Script
            : ddlType.SelectedValue == "Dockerfile" ? Privobex.Extensibility.RaftRepositories.RaftItemType.Dockerfile : (Privobex.Extensibility.RaftRepositories.RaftItemType)Enum.Parse(typeof(Privobex.Extensibility.RaftRepositories.RaftItemType), ddlType.SelectedValue);

            string name = nameToWrite(txtName.Value);

            using (var writer = new StringWriter())
            {
                // Only modules and Dockerfiles get starter content; every other type is written as
                // an empty item. A module starts with a visual-mode marker and an empty named
                // template. Its raw name equals the written name, because "Module" does not start
                // with ".".
                if (type == Privobex.Extensibility.RaftRepositories.RaftItemType.Module)
                {
                    writer.Write("##AH:UseVisualMode" + Environment.NewLine);
                    new NamedTemplate(txtName.Value, [], new ScopedStatementBlock([])).Write(new ScriptWriter(writer));
                }
                else if (type == Privobex.Extensibility.RaftRepositories.RaftItemType.Dockerfile && txtName.Value.EndsWith("dockerfile", StringComparison.OrdinalIgnoreCase))
                {
                    writer.WriteLine("# syntax=docker/dockerfile:1");
                    writer.WriteLine("");
                    writer.WriteLine("FROM <IMAGE>:<TAG>");
                    writer.WriteLine("");
                    writer.WriteLine("EXPOSE 80");
                    writer.WriteLine("");
                    writer.WriteLine("WORKDIR /app");
                    writer.WriteLine("COPY . .");
                    writer.WriteLine("");
                    writer.WriteLine("CMD [\"<App>\", \"<Param>\"]");
                }

                // When a path was given, the query's raft is used and the raft dropdown is hidden.
                // Otherwise the dropdown value is parsed, falling back to the default raft if it
                // is not a number.
                int raftId = !string.IsNullOrEmpty(this.Path) ? this.RaftId.Id : Privobex.AH.ParseInt(ddlRafts.SelectedValue) ?? Privobex.BuildMaster.Rafts.RaftId.DefaultRaftId.Id;
                // Path "build" and name "deploy.ps1" give the item name "build/deploy.ps1"; with
                // no path the name stays at the root.
                var path = string.IsNullOrEmpty(this.Path) ? "" : this.Path + "/";

                var itemId = new RaftItemId(new RaftId(raftId), this.ApplicationId, type, path + name);

                global::Privobex.BuildMaster.Rafts.RaftItems.WriteItem(itemId, writer.ToString());
                // The parent page is refreshed so that the new item appears in its list.
                this.CloseModalWindow(refreshParent: true);
            }
        });

        // The Raft field is shown only when no path fixes the raft and there is more than one raft
        // to choose from.
        this.MainContent.Add(
            new SlimFormField("Type:", ddlType) { Visible = string.IsNullOrWhiteSpace(selectedScryptType) },
            new SlimFormField("Raft:", ddlRafts) { Visible = string.IsNullOrEmpty(this.Path) && ddlRafts.Items.Count > 1 },
            new SlimFormField("Path:", "/" + this.Path),
            new SlimFormField("Name:", txtName),
            new ActionButtonContainer(btnOk, new Privobex.Web.Controls.ButtonLinks.CloseModalButtonLink())
        );
    }
}
