/*
 * Lists the script-like raft items of one application or of the global scope, filtered by raft,
 * folder path and type, and offers add and delete actions. Rendering first loads temporary files
 * and rafts. With no rafts it shows only an error and stops. Otherwise it builds the raft and type
 * selects, a raft items table fed by the local loadScripts and scriptRow functions, a banner
 * chosen by application scope, scope tabs, and filters in the head content. Both local functions
 * share the captured temporaryFiles variable: loadScripts reloads it and scriptRow reads it to
 * mark drafts.
 */
using System.Collections.Immutable;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Pages.Scripts.ScriptTemplates;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Span = Privobex.Web.Controls.SimpleHtml.Span;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts;

[PageTitle("Scripts")]
[CanonicalUrl("/scripts/all")]
[AllowGlobalAccess]
internal sealed class ListScriptsPage : BuildMasterSimplePage, IApplicationHandler, IPrivilegesValidator
{
    /// <summary>
    /// Optional folder path inside the raft. It is passed to the items table, to the item loader
    /// and to the Add Script link, so a new script lands in the folder being viewed.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string? Path { get; set; }
    /// <summary>
    /// When not Valid, the raft select marks its "All" option as selected.
    /// </summary>
    [IdQueryStringArgument(IsOptional = true)]
    public RaftId RaftId { get; set; }
    /// <summary>
    /// Compared as a suffix of script asset names in loadScripts; the type select supplies a
    /// language file extension, an empty string for All, or "other".
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string? Type { get; set; }
    /// <summary>
    /// When true, items load from ApplicationId.Global instead of ApplicationId, and the "Global
    /// (shared)" tab is shown as selected.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool Global { get; set; }
    /// <summary>
    /// When this is global, the page shows the administration banner and hides the
    /// Application/Global tabs.
    /// </summary>
    public ApplicationId ApplicationId { get; set; }

    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ListScriptsPage>();
    /// <summary>
    /// Keeps folder and raft in the URL; folder navigation and the scope tabs use this overload so
    /// that switching keeps the current location.
    /// </summary>
    private static string BuildUrl(string? path, RaftId raftId, ApplicationId applicationId = default, bool? global = null) => BuildUrlBase<ListScriptsPage>(
        applicationId,
        Arg("Path", path),
        Arg("RaftId", raftId),
        Arg("Global", global)
    );

    /// <summary>
    /// Carries only the application and Global flag, so the link opens at the top level of every
    /// raft.
    /// </summary>
    public static string BuildUrl(ApplicationId applicationId = default, bool? global = null) => BuildUrlBase<ListScriptsPage>(
        applicationId,
        Arg("Global", global)
    );

    protected override async Task CreateChildControlsAsync()
    {
        // Evaluated once and used to hide both the Add Script button and every row's delete
        // button.
        var canManageScripts = UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Scripts_ManageScripts);

        // Initial snapshot of temporary files; loadScripts replaces it before rows are built from
        // fresh results.
        var temporaryFiles = DB.TemporaryFiles_GetFiles();

        var rafts = await DB.Rafts_GetRaftsAsync();
        // With no rafts there is nothing to select or list, so only the banner and a link to raft
        // management are rendered.
        if (rafts.Count == 0)
        {
            this.MainContent.Add(
                new Banner(this.Title),
                new ContentContainer(
                    InfoBox.Error(
                        new B("No rafts are configured."),
                        new P(
                            "Please go to the ",
                            new A(ListRaftsPage.BuildUrl(), "Manage Rafts"),
                            " page to configure a raft."
                        )
                    )
                )
            );
            return;
        }

        // Option values are raft id strings, with an empty value for "All", so the filter can send
        // an id or nothing.
        var selectRaft = new Select(
            new Option("All", string.Empty, !this.RaftId.Valid),
            rafts.Select(r => new Option(r.Raft_Name, r.Raft_Id.ToString(), r.Raft_Id == this.RaftId.Id))
        );
        selectRaft.IsIdRequired = true;

        // One option per registered script language keyed by its file extension, which loadScripts
        // then matches against item names.
        var selectType = new Select(
            new Option("All", string.Empty),
            ExtensionsManager.GetScriptLanguages().Select(l => new Option(l.LanguageName, l.FileExtension)),
            new Option("Binary files", "other")
        );
        selectType.IsIdRequired = true;
        selectType.SelectedValue = this.Type;

        // Passes the page's ApplicationId and Global flag so that browsing into a folder stays in
        // the same scope.
        string urlForFolder(string folder, RaftId raftID) => BuildUrl(folder, raftID, this.ApplicationId, this.Global);
        // Name and Last Modified headers carry order keys, so only those two columns can be
        // sorted.
        var tblRaftItems = RaftItemsUtil.CreateRaftItemsTable2(
            "scripts",
            this.Path,
            this.RaftId,
            loadScripts,
            new(
                new AhTableHeaderCell("Name") { OrderByKey = "name"},
                "Type",
                new AhTableHeaderCell("Last Modified") { OrderByKey = "modified" },
                " "
            ),
            urlForFolder,
            scriptRow
        );

        ISimpleControl banner;
        // Global context gets an administration banner; an application gets its own banner with a
        // Settings link added.
        if (this.ApplicationId.IsGlobal)
        {
            banner = new SimpleAdministrationBanner(
                this.Title,
                new BannerSection("Raft:", selectRaft) { Visible = rafts.Count > 1 },
                new BannerSection("Type:", selectType)

            );
        }
        else
        {
            banner = new BuildMasterBanner(
                this.ApplicationId,
                this.Title,
                new BannerSection("Raft:", selectRaft) { Visible = rafts.Count > 1 },
                new BannerSection("Type:", selectType)
            )
            {
                { "Settings", ApplicationAllSettingsPage.BuildUrl(this.ApplicationId) }
            };
        }

        // In Global mode the new script is created under ApplicationId.Global rather than the
        // current application.
        var btnAdd = new ButtonLink(AddScriptPage.BuildUrl(this.Path, this.RaftId, this.Global ? ApplicationId.Global : this.ApplicationId), "Add Script")
        {
            Visible = canManageScripts
        }.ToModalLink();

        this.MainContent.Add(
            banner,
            new ContentContainer(
                new OnboardingUtil(this, this.ApplicationId).CreateOnboardingControls(),
                new TabsAndButtonContainer(
                    new SolidTabs(
                        new Tab("Application", BuildUrl(this.Path, this.RaftId, this.ApplicationId), !this.Global),
                        new Tab("Global (shared)", BuildUrl(this.Path, this.RaftId, this.ApplicationId, true), this.Global)
                    ) { Visible = this.ApplicationId.IsNotGlobal },
                    btnAdd
                ),
                new BorderBox(tblRaftItems)
            )
        );
        // Matches the banner, which also hides the raft section unless there are at least two
        // rafts.
        if (rafts.Count > 1)
        {
            this.HeadContent.Add(
                new SimpleFilter(tblRaftItems, btnAdd)
                {
                    { "RaftId", selectRaft }
                }
            );
        }
        // The type filter is always added, because a type choice narrows the list even with a
        // single raft.
        this.HeadContent.Add(
            new SimpleFilter(tblRaftItems, btnAdd)
            {
                { "Type", selectType }
            }
        );

        // Both loaders use the same scope rule as the Add link: Global selects
        // ApplicationId.Global, otherwise the page's application. Type uses ordinal-free EndsWith,
        // so Type "ps1" keeps "build.ps1"; a null Type becomes an empty suffix, which every name
        // matches.
        IEnumerable<RaftItemLoadResults> loadScripts()
        {
            // This cache is used by RaftItemEssentials.Retrieve; re-load to ensure that it contains the right results (especially when it's a zip archive).
            temporaryFiles = DB.TemporaryFiles_GetFiles();

            // Loads every script-like item type plus any path ending in "/Dockerfile". The filter
            // keeps every item that is not a script asset. Script assets are kept only when their
            // name ends with the selected Type; with no Type selected, all are kept.
            return RaftItemsUtil.LoadRaftItems(this.Global ? ApplicationId.Global : this.ApplicationId, this.RaftId, this.Path, RaftItemType.OtterScript, RaftItemType.Module, RaftItemType.OtterScriptDeployment, RaftItemType.TextTemplate, RaftItemType.BinaryFile, RaftItemType.OtterScriptOrchestration, RaftItemType.Script)
                // Unknown types of raft items (e.g. Docker templates, docker-compose files, etc.) must be identified manually
                .Concat(RaftItemsUtil.LoadRaftItemsByPath(this.Global ? ApplicationId.Global : this.ApplicationId, this.RaftId, "*/Dockerfile", RaftItemType.BinaryFile))
                .Where(i => i.RaftItemId.ItemType != RaftItemType.Script || i.Name.EndsWith(this.Type ?? string.Empty));
        }
        // Builds one table row with draft marker, name, type label, last-modified text and delete
        // button.
        AhTableRow scriptRow(RaftItemLoadResults script, string basePath, AhTable tblRaftItems)
        {
            // Items from a non-default raft get a raft name prefix; for example raft "Ops", item
            // "scripts/tools/build.ps1" and basePath "scripts/tools/" give "Ops::build.ps1".
            var raftNamePrefix = script.RaftItemId.RaftId.IsDefault ? "" : script.RaftItemId.RaftId.Name + "::";
            var scriptName = raftNamePrefix + script.ItemName.Substring(basePath.Length);
            // A draft exists when a temporary file is named exactly like the item id's string
            // form.
            var hasDraft = temporaryFiles.Any(f => script.RaftItemId.ToString() == f.File_Name);

            ISimpleControl nameControl = new OtterScriptHyperlink(script);

            ISimpleControl typeControl;
            // Item types are tested in order, and the script language is consulted only after
            // every known item type has been ruled out.
            if (script.RaftItemId.ItemType == RaftItemType.TextTemplate)
            {
                typeControl = new Span("Text template");
            }
            else if (script.RaftItemId.ItemType == RaftItemType.BinaryFile)
            {
                typeControl = new Span("Binary file");
            }
            else if (script.RaftItemId.ItemType == RaftItemType.Dockerfile)
            {
                // The name test ignores case, so "app/dockerfile" counts as a Dockerfile; any
                // other name is shown as an error block instead of a link.
                if (script.RaftItemId.ItemName.EndsWith("Dockerfile", StringComparison.OrdinalIgnoreCase))
                {
                    typeControl = new Span("Dockerfile");
                }
                else
                {
                    typeControl = new Span("Unknown");
                    nameControl = new InfoBlock(scriptName)
                    {
                        Attributes = { { "title", "Unknown script type" } },
                        BlockType = InfoBlockType.Error
                    };
                }
            }
            else if (script.RaftItemId.ItemType == RaftItemType.Module)
            {
                typeControl = new Span("OtterScript Module");
            }
            else if (script.RaftItemId.ItemType == RaftItemType.OtterScriptOrchestration)
            {
                typeControl = new Span("OtterScript Orchestration");
            }
            else if (script.RaftItemId.ItemType == RaftItemType.OtterScript)
            {
                // An OtterScript with no template type is a plain deployment plan.
                if (string.IsNullOrWhiteSpace(script.ScriptTemplateType.Value))
                {
                    typeControl = new Span("OtterScript Deployment");
                }
                else
                {
                    // Shows the editor's display name when one is registered for the template
                    // type, otherwise the raw template type string.
                    var tryEditorName = ScriptTemplateEditor.TryGetEditorName(script.ScriptTemplateType.Value, out var editorName);

                    typeControl = new Span(tryEditorName ? editorName : script.ScriptTemplateType.Value);
                }
            }
            else if (script.ScriptLanguage.Value is null)
            {
                // No script language matches this item, so its name is shown as an error block
                // with a tooltip rather than a hyperlink.
                typeControl = new Span("Unknown");
                nameControl = new InfoBlock(scriptName)
                {
                    Attributes = { { "title", "Unknown script type" } },
                    BlockType = InfoBlockType.Error
                };
            }
            else
            {
                typeControl = new Span(script.ScriptLanguage.Value.LanguageName);
            }

            // The last-modified text links to the version history only when the item supports
            // versioning; otherwise it is plain text.
            return new AhTableRow(
                new AhTableCell(
                    new Span("🖉 ") { Visible = hasDraft, Title = "Draft in Progress" },
                    nameControl
                ),
                typeControl,
                // there will be temporary files without this information because they've never been committed
                script.SupportsVersioning
                    ? new A(ListRaftItemVersionsPage.BuildUrl(script.RaftItemId), WUtil.FormatFriendlyUserActionTime(script.ModifiedByUser, script.LastWriteTime.UtcDateTime))
                    : WUtil.FormatFriendlyUserActionTime(script.ModifiedByUser, script.LastWriteTime.UtcDateTime),
                new ActionButtonContainer(
                    new SmallDeleteButton()
                    {
                        Href = DeleteScriptPage.BuildUrl(script.RaftItemId),
                        Visible = canManageScripts,
                        UpdateOnClose = tblRaftItems
                    }
                )
            );
        }
    }

    public void ValidatePrivileges()
    {
    }

    protected override void AddSideBySideResources()
    {
        // Adds the stylesheet kept beside this page.
        this.IncludeClientResource(new StylesheetResource("~/pages/scripts/listscriptspage.cs.css"));
    }
}
