/*
 * Base for script template editors. A subclass builds its editor controls, reads statements back
 * through BindToStatements and produces them through GetStatements, which CreateScript serializes
 * under a header that names the editor type. A page first calls one of the public InitializeAsync
 * overloads. These register client resources and build an EditorContext, either from a Git
 * connection (opening its local repository and finding the tip of the default branch) or from an
 * application id alone, then hand it to the protected override. Static helpers inspect a
 * repository's files to guess development platforms or find package.json, and map editor type
 * names to display names through a shared cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.Extensibility;
using Privobex.Extensibility.Git;
using Privobex.IO;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts.ScriptTemplates;

internal abstract class ScriptTemplateEditor
{
    /// <summary>
    /// Carries what a subclass needs during initialization; the Git members are set only by the
    /// connection constructor and stay null when the context is built from an application id.
    /// </summary>
    protected sealed class EditorContext
    {
        public EditorContext(GitConnection connection, GitCommitInfo commit, GitLocalRepo repo, BuildMasterSimplePage page)
        {
            this.GitConnection = connection;
            this.Commit = commit;
            this.Repository = repo;
            // The application comes from the connection's resource record rather than from a
            // separate argument.
            this.ApplicationId = (ApplicationId)connection.ResourceInfo.Application_Id;
            this.HttpContext = page.Context;
        }
        public EditorContext(ApplicationId applicationId, BuildMasterSimplePage page)
        {
            this.ApplicationId = applicationId;
            this.HttpContext = page.Context;
        }

        public GitConnection? GitConnection { get; }
        public ApplicationId ApplicationId { get; }
        public GitCommitInfo? Commit { get; }
        public GitLocalRepo? Repository { get; }
        /// <summary>
        /// Read from the HTTP context on each access, so it follows that request's cancellation.
        /// </summary>
        public CancellationToken CancellationToken => this.HttpContext.CancellationToken;
        public AhHttpContext HttpContext { get; }
    }

    public abstract string DefaultScriptName { get; }
    public abstract SimplePageControl CreateEditorControl();
    public abstract bool BindToStatements(ReadOnlySpan<ActionStatement> statements);
    public abstract IEnumerable<ActionStatement> GetStatements();

    /// <summary>
    /// Evaluated at most once per editor instance: true only when image-based services are enabled
    /// and at least one server reports a Docker or WSL Docker version; the config check runs first,
    /// so the server query is skipped when the feature is off.
    /// </summary>
    private readonly Lazy<bool> hasIbs = new(() =>
    {
        if (!BuildMasterConfig.System.ImageBasedServicesEnabled)
            return false;

        var servers = Data.DB.Servers_GetServers();
        return servers.Any(s => !string.IsNullOrEmpty(s.ServerInformation.DockerVersion) || !string.IsNullOrEmpty(s.ServerInformation.WslDockerVersion));
    });

    protected ScriptTemplateEditor()
    {
    }

    protected bool HasIbs => this.hasIbs.Value;

    protected virtual Task InitializeAsync(EditorContext context) => Task.CompletedTask;
    public virtual SimplePageControl CreateDescriptionControl() => new();
    public virtual IEnumerable<ClientResource> GetClientResources()
    {
        yield break;
    }

    public string CreateScript()
    {
        using var writer = new StringWriter();
        // The header holds the concrete type's simple name, the form TryGetEditorName takes, and
        // the statements follow, written as one scoped block.
        writer.WriteLine("##AH:ScriptTemplate=" + this.GetType().Name);
        var sw = new ScriptWriter(writer);
        var scriptBlock = new ScopedStatementBlock(this.GetStatements());
        scriptBlock.Write(sw);

        return writer.ToString();
    }

    /// <summary>The script beside the editor's source file (Foo.cs.js), loaded after jQuery.</summary>
    protected ClientResource GetSideBySideJavaScriptResource([System.Runtime.CompilerServices.CallerFilePath] string? sourceFile = null)
        => new JavascriptResource(this.GetType().Assembly, SimplePageControl.SideBySidePath(sourceFile, ".js"), PrivobexLibCR.jquery);

    public Task InitializeAsync(BuildMasterSimplePage page, GitConnection conn) => this.InitializeAsync(page, conn, null);
    public Task InitializeAsync(BuildMasterSimplePage page, ApplicationId applicationId) => this.InitializeAsync(page, null, applicationId);
    /// <summary>
    /// Client resources are registered before either branch runs, so the page includes them even
    /// when the method throws afterwards.
    /// </summary>
    private async Task InitializeAsync(BuildMasterSimplePage page, GitConnection? conn, ApplicationId? applicationId)
    {
        page.IncludeClientResources(this.GetClientResources());

        if (conn != null)
        {
            // The repository is disposed when this method returns, after the override's task
            // completes, so an override must not keep context.Repository for later use.
            using var repo = await conn.GetLocalRepositoryAsync(page.Context.CancellationToken);
            // Uses the cached default branch when there is one, else the first branch the
            // connection lists.
            var branch = conn.AhCache?.DefaultBranch ?? (await conn.GetBranchesAsync(page.Context.CancellationToken).FirstAsync()).Name;
            // Asks for at most one commit, the branch tip; Commit is null when the branch yields
            // none.
            var head = repo.GetCommits(new GitBrowseTarget(GitBrowseTargetType.Branch, branch), null, null, 1).FirstOrDefault();
            await this.InitializeAsync(new EditorContext(conn, head, repo, page));
            return;
        }
        else if (applicationId != null)
        {
            await this.InitializeAsync(new EditorContext(applicationId.Value, page));
            return;
        }

        // Reached only when both the connection and the application id are null.
        throw new InvalidOperationException();
    }

    /// <summary>
    /// Guesses platforms from file names on the repository's first listed branch; a repository with
    /// no branches yields nothing. .NET markers take precedence over Python, and Python over Java,
    /// so at most one primary platform is returned, and package.json adds a paired front-end
    /// platform plus NodeJS. For example, a .csproj with a package.json yields DotNetCore, React,
    /// NodeJS; a .py with a package.json yields Python, Angular, NodeJS; a package.json alone
    /// yields NodeJS.
    /// </summary>
    public static IEnumerable<ApplicationDevelopmentPlatform> DetectDevelopmentPlatforms(GitLocalRepo repo)
    {
        bool sln = false, csProj = false, python = false, java = false, npm = false, aspNetApp = false, nugetPackage = false, dotNetExe = false;

        // Reads a project file as XML; unparseable files, and roots that are not a Project element
        // with an Sdk attribute, leave every flag unchanged. Each flag is only ever set to true,
        // so one matching project anywhere keeps it set.
        static void inspectCsProjContents(Stream stream, ref bool aspNetApp, ref bool nugetPackage, ref bool dotNetExe)
        {
            XDocument doc;
            try
            {
                doc = XDocument.Load(stream);
            }
            catch
            {
                return;
            }

            if (doc?.Root?.Name.LocalName != "Project")
                return;

            var sdk = (string?)doc.Root?.Attribute("Sdk");
            if (sdk == null)
                return;

            aspNetApp |= sdk == "Microsoft.NET.Sdk.Web";

            if (!nugetPackage)
            {
                var generatePackageOnBuild = doc.Descendants("GeneratePackageOnBuild").FirstOrDefault();
                nugetPackage = generatePackageOnBuild != null && string.Equals(generatePackageOnBuild.Value, "true", StringComparison.OrdinalIgnoreCase);
            }

            if (!dotNetExe)
            {
                var targetType = doc.Descendants("TargetType").FirstOrDefault();
                dotNetExe = targetType != null && string.Equals(targetType.Value, "Exe", StringComparison.OrdinalIgnoreCase);
            }
        }

        // Suffix checks run on the full path, so .sln, .slnx, .csproj, .py, pom.xml and
        // package.json count at any depth, while build.gradle and build.sbt use StartsWith and
        // count only at the repository root. Only .csproj blobs are opened.
        bool InspectFile(string path, string objectId, Func<Stream> openBlob)
        {
            if (path.EndsWith(".sln") || path.EndsWith(".slnx"))
            {
                sln = true;
            }
            else if (path.EndsWith(".csproj"))
            {
                csProj = true;
                using var stream = openBlob();
                inspectCsProjContents(stream, ref aspNetApp, ref nugetPackage, ref dotNetExe);
            }
            else if (path.EndsWith(".py"))
            {
                python = true;
            }
            else if (path.EndsWith("pom.xml", StringComparison.OrdinalIgnoreCase) || path.StartsWith("build.gradle", StringComparison.OrdinalIgnoreCase) || path.StartsWith("build.sbt", StringComparison.OrdinalIgnoreCase))
            {
                java = true;
            }
            else if (path.EndsWith("package.json", StringComparison.OrdinalIgnoreCase))
            {
                npm = true;
            }
            return true;
        }

        var branch = repo.GetBranches(null).FirstOrDefault();
        if (branch == null)
            yield break;

        repo.TraverseTree(new GitBrowseTarget(GitBrowseTargetType.Branch, branch.Name), InspectFile);

        if (nugetPackage || aspNetApp || dotNetExe || csProj || sln)
        {
            yield return ApplicationDevelopmentPlatform.DotNetCore;
            if (npm)
                yield return ApplicationDevelopmentPlatform.React;
        }
        else if (python)
        {
            yield return ApplicationDevelopmentPlatform.Python;
            if (npm)
                yield return ApplicationDevelopmentPlatform.Angular;
        }
        else if (java)
        {
            yield return ApplicationDevelopmentPlatform.Java;
            if (npm)
                yield return ApplicationDevelopmentPlatform.Vue;
        }

        if (npm)
            yield return ApplicationDevelopmentPlatform.NodeJS;
    }

    /// <summary>
    /// Shared across requests and keyed by the editor's simple type name; misses are stored as null
    /// too, so later lookups of the same name skip reflection.
    /// </summary>
    internal static readonly ConcurrentDictionary<string, string> EditorNames = new();
    /// <summary>
    /// Finds every non-abstract subclass of ScriptTemplateEditor defined in this assembly.
    /// </summary>
    internal static Lazy<IReadOnlyList<Type>> ScriptTemplateEditors => new(
        () => typeof(ScriptTemplateEditor).Assembly.DefinedTypes
            .Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(ScriptTemplateEditor)))
            .ToList()
    );
    internal static bool TryGetEditorName(string editorName, [NotNullWhen(true)] out string? name)
    {
        name = null;
        try
        {
            name = EditorNames.GetOrAdd(
                editorName,
                static c =>
                {
                    // Only types in ScriptTemplateEditor's own namespace are found; an unknown
                    // name, or a type without a DisplayName, yields null and so a false result.
                    var type = Type.GetType(typeof(ScriptTemplateEditor).Namespace + "." + c, false);
                    if (type == null)
                        return null;

                    return type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName;
                }
            );

            return name != null;
        }
        catch (Exception ex)
        {
            // Exceptions are logged and reported as a miss instead of reaching the caller.
            Logger.Log(MessageLevel.Error, ex.Message, null, ex.ToString());
            return false;
        }
    }
    /// <summary>
    /// Drops the first statement and reports whether any remain; the span must be non-empty, since
    /// slicing an empty span throws. With three statements it leaves two and returns true; with one
    /// it leaves none and returns false.
    /// </summary>
    protected static bool Advance(ref ReadOnlySpan<ActionStatement> statements)
    {
        statements = statements[1..];
        return !statements.IsEmpty;
    }
    /// <summary>
    /// Arguments with null or empty values are skipped, so Action("Exec", ("Name", "a"), ("Args",
    /// "")) keeps only Name; names are matched case-insensitively, and a repeated name throws from
    /// ToDictionary.
    /// </summary>
    protected static ActionStatement Action(string name, params (string argName, string? argValue)[] args)
    {
        return new ActionStatement(
            name,
            args.Where(a => !string.IsNullOrEmpty(a.argValue)).ToDictionary(a => a.argName, a => a.argValue!, StringComparer.OrdinalIgnoreCase)
        );
    }
    /// <summary>
    /// Returns the directory that holds the shallowest package.json in the given commit, or null
    /// when there is none.
    /// </summary>
    protected static string? InspectRepositoryForPackageJson(GitLocalRepo repo, string? commitId)
    {
        List<string> packageJsons = [];
        repo.TraverseTree(new GitBrowseTarget(GitBrowseTargetType.Commit, commitId), (path, objectId, openBlob) =>
        {
            // The check matches a package.json at the root or in any subfolder, and the
            // directory returned is that of the shallowest match, so a root package.json wins.
            if (path.Equals("package.json", StringComparison.OrdinalIgnoreCase) || path.EndsWith("/package.json", StringComparison.OrdinalIgnoreCase))
                packageJsons.Add(path);

            return true;
        });

        // Depth is the count of slashes: for web/package.json (1) and web/app/package.json (2),
        // the result is the directory of web/package.json; OrderBy is stable, so matches at equal
        // depth keep traversal order.
        return packageJsons.OrderBy(p => p.Count(c => c == '/')).Select(PathEx.GetDirectoryName).FirstOrDefault();
    }
}
