/*
 * Shows a modal, searchable catalog of ways to create a script, with each choice rendered as a
 * link to the page that creates or edits that kind of script. CreateChildControls renders only a
 * search box, an empty ".editors" container and a call to AddScript.Init. That call receives the
 * AJAX URL of GetResultsAsync plus the raft id, application id and type taken from the query
 * string. GetResultsAsync rebuilds every group of EditorItem links per request, filters them by
 * the search text and writes back one JSON object of rendered HTML fragments. The page's
 * stylesheet and script are attached in AddSideBySideResources.
 */
using System.ComponentModel;
using System.Reflection;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Extensions.Credentials;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Newtonsoft.Json;
using Privobex.BuildMaster.Web.WebApplication.Pages.Scripts.ScriptTemplates;
using Privobex.BuildMaster.Web.WebApplication.SimpleHandlers;
using Privobex.BuildMaster.Applications;
using Privobex.Web.ClientResources;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Data;
using Privobex.Security;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;
using Privobex.BuildMaster.Extensibility;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts;

/// <summary>
/// Only users granted Scripts_ManageScripts can open the page, and it is shown as a modal of at
/// least 800 by 600.
/// </summary>
[PageTitle("Add Script")]
[CanonicalUrl("/scripts/add")]
[SecuredTaskRequired(BuildMasterSecuredTask.Scripts_ManageScripts)]
[ModalPage(MinimumWidth = 800, MinimumHeight = 600)]
internal sealed class AddScriptPage : BuildMasterSimplePage, ISecuredByApplicationShim
{
    [QueryStringArgument(IsOptional = true)]
    public bool SkipDemo { get; set; }

    /// <summary>
    /// When the value contains "::", CreateChildControls passes only the text after the first "::"
    /// to the client, so "abc::Deploy" yields "Deploy"; otherwise the whole value is passed.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string? Path { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public int? ApplicationId { get; set; }

    /// <summary>
    /// When this id is not Valid, the literal null is written into the AddScript.Init call in its
    /// place.
    /// </summary>
    [IdQueryStringArgument(IsOptional = true)]
    public RaftId RaftId { get; set; }

    /// <summary>
    /// Each query argument is named after the matching property through nameof, so the
    /// QueryStringArgument bindings above read the same names back when the page opens.
    /// </summary>
    public static string BuildUrl(string? path, RaftId raftId, int? applicationId = null, bool? skipDemo = null)
    {
        return BuildUrlBase<AddScriptPage>(
            Arg(nameof(SkipDemo), skipDemo),
            Arg(nameof(Path), path),
            Arg(nameof(RaftId), raftId),
            Arg(nameof(ApplicationId), applicationId)
        );
    }


    /// <summary>
    /// One selectable choice in the catalog, rendered as an li that wraps a single anchor to Url;
    /// GetResultsAsync builds these and serializes the lists they sit in.
    /// </summary>
    private sealed class EditorItem : Li
    {
        public EditorItem(string url, string title, string? description = null, string? iconUrl = null, string? iconClass = null)
        {
            this.Url = url;
            this.EditorTitle = title;
            this.Description = description;
            this.IconUrl = iconUrl;
            this.IconClass = iconClass;
        }

        public string Url { get; }
        public string EditorTitle { get; }
        public string? Description { get; }
        public string? IconUrl { get; }
        public string? IconClass { get; }

        /// <summary>
        /// Classes and the anchor are added while rendering, so they must be in place before
        /// base.WriteHtml writes the li and its child controls.
        /// </summary>
        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            this.Classes.Add("editor-item");
            // Items from the basic and script-language groups pass a null description and get
            // "no-desc"; template items get an empty string, which also counts as empty here.
            if (string.IsNullOrEmpty(this.Description))
                this.Classes.Add("no-desc");

            // A null IconClass concatenates as empty, leaving just "editor-icon script-icon ".
            var iconSpan = new Span { Class = "editor-icon script-icon " + this.IconClass };
            // Only script-language items supply an IconUrl, pointing at ScriptIconHandler for
            // their file extension.
            if (this.IconUrl != null)
                iconSpan.Style = $"background-image: url('{this.IconUrl}')";

            this.Controls.Add(new A(
                iconSpan,
                new Div(this.EditorTitle) { Class = "editor-name" },
                new Div(this.Description) { Class = "editor-description" })
            {
                // The tooltip falls back to the title only when Description is null, so a template
                // with no DescriptionAttribute, whose description is an empty string, gets an
                // empty title attribute.
                Href = this.Url,
                Title = this.Description ?? this.EditorTitle
            });
            base.WriteHtml(writer);
        }
    }
    protected override void CreateChildControls()
    {
        // IndexOf returns -1 when there is no "::", and a null Path also yields -1 through the
        // null-coalescing default.
        var typeNameIndex = Path?.IndexOf("::") ?? -1;
        var type = typeNameIndex > -1 ? Path?[(typeNameIndex + 2)..] : Path;
        // The type is serialized as a single-quoted JSON string with HTML escaping so it can sit
        // inside the inline script below; a null type becomes the bare literal null.
        var typeLiteral = type == null ? "null" : JsonConvert.ToString(type, '\'', StringEscapeHandling.EscapeHtml);
        var searchBox = new AhTextInput { Placeholder = "Search for scripts...", ID = "txt-search" };
        // Arguments are passed positionally: search box selector, editors container selector, AJAX
        // URL, raft id or null, application id or null, then the type literal.
        this.MainContent.Add(
            new Div(
                new Div(searchBox) { Class = "editor-search" },
                new Div { Class = "editors" },
                new JavascriptBlock($"$(document).ready(function(){{ AddScript.Init('#{searchBox.ID}', '.editors', '{Ajax.GetUrl(GetResultsAsync)}', {(!RaftId.Valid ? "null" : RaftId.Id.ToString())}, {(ApplicationId?.ToString() ?? "null")}, {typeLiteral}); }});")
            ) { Class = "editor-finder" },
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }

    /// <summary>
    /// Static AJAX endpoint with no page instance, so every input is re-read from the request query
    /// string; all work is synchronous and a completed task is returned.
    /// </summary>
    [AjaxMethod]
    public static Task GetResultsAsync(AhHttpContext context)
    {
        var searchString = context.Request.QueryString["SearchString"];
        // A missing or unparsable raftId leaves the default RaftId rather than failing the
        // request.
        var raftId = int.TryParse(context.Request.QueryString["raftId"], out var raftIdValue) ? new RaftId(raftIdValue) : default;
        int? applicationId = Privobex.AH.ParseInt(context.Request.QueryString["applicationId"] ?? string.Empty);
        string? folder = context.Request.QueryString["Folder"];

        // The OtterScript item is yielded first and the module item last, with one item per
        // registered script language between them; these do not depend on an application.
        IEnumerable<EditorItem> GetBasicEditors()
        {
            yield return new EditorItem(CreateScriptPage.BuildUrl(RaftItemType.OtterScript, folder, raftId, (ApplicationId)applicationId, null), "OtterScript", null, null, "otterscript");

            // The ".otter" language is skipped because OtterScript already has its own item above;
            // the comparison is ordinal and case-sensitive.
            foreach (var language in ExtensionsManager.GetScriptLanguages().Where(l => !l.FileExtension.Equals(".otter")))
            {
                yield return new EditorItem(CreateScriptPage.BuildUrl(RaftItemType.Script, folder, raftId, (ApplicationId)applicationId, language.FileExtension), $"{language.LanguageName} ({language.FileExtension})", null, ScriptIconHandler.BuildUrl(language.FileExtension));
            }

            yield return new EditorItem(CreateScriptPage.BuildUrl(RaftItemType.Module, folder, raftId, (ApplicationId)applicationId, null), "OtterScript Module", null, null, "otterscript");
        }

        // Static so it uses only its parameter; with no application id it yields nothing, because
        // every template URL needs an application. As an iterator, this check runs only when the
        // sequence is enumerated.
        static IEnumerable<EditorItem> GetDotNetBuildEditors(int? applicationId)
        {
            if (applicationId == null)
                yield break;

            // The label comes from the template type's DisplayNameAttribute, else its type name;
            // the description comes from DescriptionAttribute, else an empty string. The type name
            // is both passed to EditScriptTemplatePage and appended to the icon class.
            EditorItem makeEditor<T>() where T : ScriptTemplateEditor
            {
                var type = typeof(T);

                return new EditorItem(
                    EditScriptTemplatePage.BuildUrl((ApplicationId)applicationId, type.Name),
                    type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? type.Name,
                    type.GetCustomAttribute<DescriptionAttribute>()?.Description ?? string.Empty,
                    null,
                    "basic-editor-icon " + type.Name);
            }

            // Five fixed build-related templates, listed in this order.
            yield return makeEditor<CreateDotNetBuildEditor>();
            yield return makeEditor<CreateNuGetBuildEditor>();
            yield return makeEditor<CreateMavenBuildEditor>();
            yield return makeEditor<CreatePythonBuildEditor>();
            yield return makeEditor<ImportArtifactsEditor>();
        }

        static IEnumerable<EditorItem> GetDeployEditors(int? applicationId)
        {
            if (applicationId == null)
                yield break;

            EditorItem makeEditor<T>() where T : ScriptTemplateEditor
            {
                var type = typeof(T);

                return new EditorItem(
                    EditScriptTemplatePage.BuildUrl((ApplicationId)applicationId, type.Name),
                    type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? type.Name,
                    type.GetCustomAttribute<DescriptionAttribute>()?.Description ?? string.Empty,
                    null,
                    "basic-editor-icon " + type.Name);
            }

            // Deploy templates, built with the same local helper as the build group.
            yield return makeEditor<DeployIISEditor>();
            yield return makeEditor<DeployServiceEditor>();
            yield return makeEditor<DeployAsProGetAssetEditor>();
            yield return makeEditor<DeployToFileShareEditor>();
            yield return makeEditor<DeployToAzureWebAppEditor>();
        }

        static IEnumerable<EditorItem> GetDockerEditors(int? applicationId)
        {
            if (applicationId == null)
                yield break;

            EditorItem makeEditor<T>() where T : ScriptTemplateEditor
            {
                var type = typeof(T);

                return new EditorItem(
                    EditScriptTemplatePage.BuildUrl((ApplicationId)applicationId, type.Name),
                    type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? type.Name,
                    type.GetCustomAttribute<DescriptionAttribute>()?.Description ?? string.Empty,
                    null,
                    "basic-editor-icon " + type.Name);
            }

            // Docker templates, again built with the same helper.
            yield return makeEditor<CreateDockerImageEditor>();
            yield return makeEditor<DeployDockerImageEditor>();
            yield return makeEditor<DeployDockerComposeEditor>();
        }

        // Not static: it reads applicationId and the other parsed values from the enclosing
        // method. It suggests templates only for the steps the application still lacks, judged by
        // the prefixes of its existing OtterScript and script names.
        IEnumerable<EditorItem> GetRecommendedEditors()
        {
            if (applicationId == null)
                yield break;

            var rafts = RaftItems.GetItems((ApplicationId)applicationId, RaftItemType.OtterScript, RaftItemType.Script);

            var hasImports = rafts.Any(s => s.ItemName.StartsWith("import", StringComparison.OrdinalIgnoreCase));
            // Names starting with "BuildDockerImage" are excluded, so "BuildDockerImage-Main" sets
            // only hasDockerImageBuilds while "build-release" sets hasBuilds; all prefix checks
            // ignore case.
            var hasBuilds = rafts.Any(s => s.ItemName.StartsWith("build", StringComparison.OrdinalIgnoreCase) && !s.ItemName.StartsWith("BuildDockerImage", StringComparison.OrdinalIgnoreCase));
            var hasDockerImageBuilds = rafts.Any(s => s.ItemName.StartsWith("BuildDockerImage", StringComparison.OrdinalIgnoreCase));
            var hasDeploys = rafts.Any(s => s.ItemName.StartsWith("deploy", StringComparison.OrdinalIgnoreCase));
            // Scans all stored credentials, not just the application's; only the
            // ClassicNuGetPackage deploy choice reads this flag.
            var hasProGetCredentials = DB.Credentials_GetCredentials().Any(c => c.SecureCredentials is ProGetServiceCredentials);

            // Because this runs inside an iterator, the exception surfaces when ToList enumerates
            // the recommendations, failing the whole AJAX request.
            var app = ApplicationCache.GetApplication((ApplicationId)applicationId) ?? throw new InvalidOperationException($"Application ID={applicationId} not found");

            EditorItem makeEditor<T>() where T : ScriptTemplateEditor
            {
                var type = typeof(T);

                return new EditorItem(
                    EditScriptTemplatePage.BuildUrl((ApplicationId)applicationId, type.Name),
                    type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? type.Name,
                    type.GetCustomAttribute<DescriptionAttribute>()?.Description ?? string.Empty,
                    null,
                    "basic-editor-icon " + type.Name);
            }

            // With neither a development platform nor a target configured, nothing is recommended.
            if (app.ApplicationConfiguration.DevelopmentPlatform == null && app.ApplicationConfiguration.Target == null)
            {
                yield break;
            }

            if (app.ApplicationConfiguration.Sources.HasFlag(ApplicationSources.Import) && !hasImports)
            {
                yield return makeEditor<ImportArtifactsEditor>();
            }

            // For example, a DotNet platform with a DotNetApplication target, a GitRepository
            // source and no build script yields CreateDotNetBuildEditor then
            // CreateNuGetBuildEditor; other platforms yield nothing.
            if (app.ApplicationConfiguration.Sources.HasFlag(ApplicationSources.GitRepository) && !hasBuilds)
            {
                switch (app.ApplicationConfiguration.DevelopmentPlatform)
                {
                    case ApplicationDevelopmentPlatform.DotNet:
                    case ApplicationDevelopmentPlatform.DotNetFramework:
                        yield return makeEditor<CreateDotNetBuildEditor>();
                        if (app.ApplicationConfiguration.Target == ApplicationTarget.DotNetApplication)
                        {
                            yield return makeEditor<CreateNuGetBuildEditor>();
                        }
                        break;
                    case ApplicationDevelopmentPlatform.PythonPackage:
                    case ApplicationDevelopmentPlatform.Python:
                        yield return makeEditor<CreatePythonBuildEditor>();
                        break;
                    case ApplicationDevelopmentPlatform.Java:
                    case ApplicationDevelopmentPlatform.JavaPackage:
                        yield return makeEditor<CreateMavenBuildEditor>();
                        break;
                    default:
                        // else (default) hide build scripts
                        break;
                }
            }

            if (!hasDockerImageBuilds && app.ApplicationConfiguration.Target == ApplicationTarget.Docker)
            {
                yield return makeEditor<CreateDockerImageEditor>();
            }

            // Deploy suggestions depend on scripts that already exist, not on templates
            // recommended above. A Docker target with an existing "BuildDockerImage" script and no
            // deploy script yields both Docker deploy templates. Targets not listed in the switch
            // yield no deploy suggestion.
            if ((hasBuilds || hasImports || hasDockerImageBuilds) && !hasDeploys)
            {
                switch (app.ApplicationConfiguration.Target)
                {
                    case ApplicationTarget.AzureWebApp:
                        yield return makeEditor<DeployToAzureWebAppEditor>();
                        break;
                    case ApplicationTarget.Docker:
                        yield return makeEditor<DeployDockerImageEditor>();
                        yield return makeEditor<DeployDockerComposeEditor>();
                        break;
                    case ApplicationTarget.ClassicNuGetPackage:
                        // Any ProGet service credential switches the suggestion from a file-share
                        // deploy to a ProGet asset deploy.
                        if (hasProGetCredentials)
                        {
                            yield return makeEditor<DeployAsProGetAssetEditor>();
                        }
                        else
                        {
                            yield return makeEditor<DeployToFileShareEditor>();
                        }
                        break;
                    case ApplicationTarget.DotNetApplication:
                    case ApplicationTarget.WebApplication:
                        yield return makeEditor<DeployIISEditor>();
                        yield return makeEditor<DeployServiceEditor>();
                        break;
                    case ApplicationTarget.FileShare:
                        yield return makeEditor<DeployToFileShareEditor>();
                        break;
                }
            }
        }

        // Both items are always offered, with or without an application id.
        IEnumerable<EditorItem> GetScriptAssetEditors(int? applicationId)
        {
            yield return new EditorItem(CreateScriptPage.BuildUrl(RaftItemType.TextTemplate, folder, raftId, (ApplicationId)applicationId, null), "Text Template", "Create a blank Text Template that utilizes BuildMaster's variable and variable functions.", null, "file");
            yield return new EditorItem(UploadScriptsPage.BuildUrl(folder, raftId, applicationId), "Upload Script Assets", "Upload one or more files using your browser", null, "file");
        }

        // A blank search keeps every item; otherwise the title or description must contain the
        // text, ignoring case, so "otter" keeps both "OtterScript" and "OtterScript Module". A
        // null description never matches.
        IEnumerable<EditorItem> Filter(IEnumerable<EditorItem> editors)
        {
            return editors.Where(e => string.IsNullOrWhiteSpace(searchString) || e.EditorTitle.Contains(searchString!, StringComparison.OrdinalIgnoreCase) || (e.Description?.Contains(searchString!, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        // Each sequence is materialized once, so the later Count checks and rendering do not
        // re-run the iterators or repeat the credential and raft queries in the recommendations.
        var recommendedEditors = Filter(GetRecommendedEditors()).ToList();
        var dotNetBuildEditors = Filter(GetDotNetBuildEditors(applicationId)).ToList();
        var basicEditors = Filter(GetBasicEditors()).ToList();
        var deployEditors = Filter(GetDeployEditors(applicationId)).ToList();
        var dockerEditors = Filter(GetDockerEditors(applicationId)).ToList();
        var scriptAssetEditors = Filter(GetScriptAssetEditors(applicationId)).ToList();

        // Each JSON property carries a section already rendered to HTML. A section is marked not
        // visible when its list is empty, and the "empty" paragraph is visible only when all six
        // lists are empty.
        context.Response.ContentType = "application/json";
        context.Response.Write(JsonConvert.SerializeObject(new
        {
            empty = new P(string.IsNullOrWhiteSpace(searchString) ? "Could not find any scripts." : $"Could not find any scripts that match \"{searchString}\"") { Visible = (recommendedEditors.Count <= 0 && basicEditors.Count <= 0 && dotNetBuildEditors.Count <= 0 && deployEditors.Count <= 0 && dockerEditors.Count <= 0 && scriptAssetEditors.Count <= 0) }.ToString(),
            recommendedScriptTemplates = new TitledContainer("Recommended Script Templates", new Ul(recommendedEditors) { Class = "editor-items" }) { Visible = recommendedEditors.Count > 0 }.ToString(),
            basicEditors = new TitledContainer("Create a New Script", new Ul(basicEditors) { Class = "editor-items" }) { Visible = basicEditors.Count > 0 }.ToString(),
            buildEditors = new TitledContainer("Build Script Templates", new Ul(dotNetBuildEditors) { Class = "editor-items" }) { Visible = dotNetBuildEditors.Count > 0 }.ToString(),
            deployEditors = new TitledContainer("Deploy Script Templates", new Ul(deployEditors) { Class = "editor-items" }) { Visible = deployEditors.Count > 0 }.ToString(),
            dockerEditors = new TitledContainer("Docker Script Templates", new Ul(dockerEditors) { Class = "editor-items" }) { Visible = dockerEditors.Count > 0 }.ToString(),
            scriptAssetEditors = new TitledContainer("Create a Script Asset", new Ul(scriptAssetEditors) { Class = "editor-items" }) { Visible = scriptAssetEditors.Count > 0 }.ToString()
        }));
        return Task.CompletedTask;
    }

    /// <summary>
    /// The dark-mode stylesheet is included after the base stylesheet and only when dark mode is
    /// enabled.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/scripts/addscriptpage.cs.css"));
        this.IncludeClientResource(new JavascriptResource("/pages/scripts/addscriptpage.cs.js"));
        if (this.IsDarkModeEnabled)
            this.IncludeClientResource(new StylesheetResource("/pages/scripts/addscriptpage.cs.darkmode.css"));
    }
}
