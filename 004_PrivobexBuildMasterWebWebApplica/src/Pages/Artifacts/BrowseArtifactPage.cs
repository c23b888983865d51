/*
 * Renders a build artifact's page: its details and a table for browsing the artifact's zip
 * contents one folder at a time, plus a separate AJAX endpoint that streams a single file out of
 * the zip. AddPageContentAsync loads the build and artifact and stops early with a message if
 * either is missing or its files cannot be reached. The file table's rows are produced later by a
 * local iterator that opens the zip and lists subfolders and files of the current Path. GetDir and
 * NormalizeDirPath keep folder strings in the "/a/b/" form that Path links and comparisons use.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.SimpleHandlers;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.Handlers;
using A = Privobex.Web.Controls.SimpleHtml.A;
using B = Privobex.Web.Controls.SimpleHtml.B;
using Div = Privobex.Web.Controls.SimpleHtml.Div;
using Span = Privobex.Web.Controls.SimpleHtml.Span;
using Tables = Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Artifacts;

[BuildPageUrl("artifacts-browse")]
[SecuredTaskRequired(BuildMasterSecuredTask.Builds_ViewBuild)]
[ApplicationNavigationCategory(PrimaryApplicationNavigationCategory.Builds)]
internal sealed class BrowseArtifactPage : BuildPageBase
{
    [QueryStringArgument]
    public string ArtifactName { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string Path { get; set; }

    /// <summary>
    /// Both overloads pass ArtifactName and Path as query arguments; a null path is passed through
    /// as null, which the page reads as the artifact's root.
    /// </summary>
    public static string BuildUrl(Tables.Builds_Extended build, string artifactName, string path = null) => BuildPageBuildUrl<BrowseArtifactPage>(build.Application_Id, build.Build_Id, build.Release_Number, build.Build_Number, Arg("ArtifactName", artifactName), Arg("Path", path));
    public static string BuildUrl(ApplicationId applicationId, int buildId, string releaseNumber, string buildNumber, string artifactName, string path = null) => BuildPageBuildUrl<BrowseArtifactPage>(applicationId, buildId, releaseNumber, buildNumber, Arg("ArtifactName", artifactName), Arg("Path", path));

    protected override async Task AddPageContentAsync(SimpleControlCollection pageContent)
    {
        this.Title = "Browse Artifact " + this.ArtifactName;
        var build = this.Build ?? throw new HttpException(404, $"Build (id={this.BuildId}) not found.");
        // When no application-level configuration can be created, an empty one is used so its
        // storage mode is null and the global setting applies.
        var config = ApplicationConfiguration.TryCreate(build.Application_Id) ?? new ApplicationConfiguration();
        var storedStorageMode = config.ArtifactStorageMode ?? BuildMasterConfig.Artifacts.Mode;

        // Disabled storage only adds a warning; the page still goes on to show an artifact that
        // already exists.
        if (storedStorageMode == ArtifactStorageMode.Disabled)
            pageContent.Add(InfoBox.Warning("Artifacts have been disabled, but this artifact was created prior to that setting."));

        var artifact = await Artifact.GetArtifactAsync(build.Build_Id, this.ArtifactName);
        if (artifact is null)
        {
            // The 404 status is set on the response, but the warning is still rendered as normal
            // page content.
            Context.Response.StatusCode = 404;
            pageContent.Add(InfoBox.Warning("Artifact \"" + this.ArtifactName + "\" was not found."));
            return;
        }

        var downloadUrl = ArtifactDownloadHandler.BuildUrl(artifact.ApplicationId, artifact.ReleaseNumber, artifact.BuildNumber, artifact.Name);

        var exists = false;
        // Any exception while checking storage is treated the same as missing files, so the page
        // shows an error box instead of failing.
        try { exists = await artifact.FileExistsAsync(); } catch { exists = false; }

        if (!exists)
        {
            pageContent.Add(new InfoBox(InfoBoxType.Error, "Artifact " + this.ArtifactName + " files are not accessible or have been deleted."));
            return;
        }

        // A null file size is formatted as 0.
        string size = exists ? AH.FormatSize(await artifact.GetFileSizeAsync() ?? 0) : "Not accessible or deleted";

        var table = new AhTable
        {
            AllowOrdering = true,
            GetRowsAsync = (input, cancellationToken) => getRows(input, cancellationToken),
            EmptyRowMessage = "This artifact does not contain any files.",
        };

        table.Classes.Add("artifact-files");

        // Collects every row into a list first and yields them only at the end, so the zip stays
        // open while all rows are built and row order is folder rows before file rows.
        async IAsyncEnumerable<AhTableRow> getRows(AhTableFilter input, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var list = new List<AhTableRow>();

            using var files = await artifact.OpenZipAsync(cancellationToken);

            var dirs = new List<(string DirectoryPath, string Name, DateTime Modified)>();
            if (this.Path is not null)
            {
                // Builds the "../" link: for Path "/a/b/" the trimmed "a/b" contains a slash, so
                // the parent is "/a/"; for "/a/" there is no slash and a null path links back to
                // the root.
                var parentPath = this.Path.Trim('/');

                if (parentPath.Contains('/'))
                    addDirectoryRow(NormalizeDirPath(parentPath[..parentPath.LastIndexOf("/")]), "../");
                else
                    addDirectoryRow(null, "../");
            }

            // Folders are derived from each entry's directory rather than from directory entries
            // alone, so folders implied only by file paths also appear.
            foreach (var entry in files.Entries.OrderByDescending(e => e.IsDirectory()).ThenBy(a => a.Name))
            {
                var entryDir = GetDir(entry);
                var curDir = this.Path ?? "/";
                if (entryDir is not null && entryDir.StartsWith(curDir, StringComparison.OrdinalIgnoreCase))
                {
                    // For curDir "/" and entry "a/b/c.txt", GetDir gives "/a/b/", childDir is
                    // "a/b/", and the first token "a" becomes the subfolder "/a/"; an empty
                    // childDir means the entry sits directly in the current folder.
                    var childDir = entryDir[curDir.Length..];
                    if (childDir != string.Empty)
                    {
                        var childTokens = childDir.Split("/");
                        var newPath = NormalizeDirPath(Privobex.IO.PathEx.Combine(this.Path ?? "/", childTokens[0]));
                        // Folders are deduplicated case-insensitively, and the first entry seen
                        // for a folder supplies its modified time.
                        if (!dirs.Any(f => f.DirectoryPath.Equals(newPath, StringComparison.OrdinalIgnoreCase)))
                            dirs.Add((newPath, childTokens[0], entry.LastWriteTime.UtcDateTime));
                    }
                }
            }

            foreach (var dir in dirs.Distinct())
            {
                addDirectoryRow(dir.DirectoryPath, dir.Name, dir.Modified);
            }

            foreach (var entry in files.Entries.OrderBy(a => a.Name))
            {
                if (!entry.IsDirectory())
                {
                    var norm = entry.NormalizedFullName();
                    // At the root only entries whose name has no slash are listed; under a Path,
                    // only entries whose name starts with that Path (without its leading slash)
                    // and has no further slash after it.
                    if ((this.Path != null || !norm.Contains("/")) &&
                        (this.Path == null || norm.StartsWith(this.Path.TrimStart('/'), StringComparison.OrdinalIgnoreCase)) &&
                        (this.Path == null || !norm[this.Path.Length..].Contains("/")))
                    {
                        addFileRow(entry);
                    }
                }
            }

            foreach (var row in list)
                yield return row;

            // Folder rows leave the size and action columns null so they line up with the five
            // columns of file rows.
            void addDirectoryRow(string path, string name, DateTime? modified = null)
            {
                list.Add(new AhTableRow(
                    new Span { Class = "file-icon dir" },
                    new A(BrowseArtifactPage.BuildUrl(this.Build, this.ArtifactName, NormalizeDirPath(path)), name),
                    WUtil.FormatUtcDateTime(modified),
                    null,
                    null
                ));
            }

            void addFileRow(ZipArchiveEntry entry)
            {
                // A negative entry length is shown as inaccessible instead of a size.
                var fileSize = entry.Length > -1 ? AH.FormatSize(entry.Length) : "Not accessible or deleted";

                // The link goes to DownloadFileAsync, which reads buildId, artifactName and file
                // back from these escaped query values.
                var downloadUrlWithArguments = Ajax.GetUrl(DownloadFileAsync) + $"?buildId={this.BuildId}&artifactName={Uri.EscapeDataString(this.ArtifactName)}&file={Uri.EscapeDataString(entry.NormalizedFullName())}";
                list.Add(new AhTableRow(
                    new Span { Class = "file-icon file" },
                    entry.Name,
                    WUtil.FormatUtcDateTime(entry.LastWriteTime.UtcDateTime),
                    fileSize,
                    new A(downloadUrlWithArguments, "download") { Target = "_blank" }
                ));
            }
        }

        var innerTable = new AhTable(
            new AhTableRow(new B("Created on:"), WUtil.FormatUtcDateTime(artifact.Created)),
            new AhTableRow(new B("Storage location:"), artifact.FullPath),
            new AhTableRow(new B("Size:"), size)
        );

        // The file count is fetched separately after the page loads, with an information block
        // shown while the artifact is read.
        var fileDetails = new AjaxContentRenderer(new FileCountDisplay(artifact))
        {
            LoadingContent = new InfoBlock("Reading artifact...")
            {
                BlockType = InfoBlockType.Information,
                Solid = false
            }
        };
        // The file table and the file-count renderer are both registered in the head content as
        // one partial-render set.
        this.HeadContent.Add(new PartialRenderSetRegistration(table, fileDetails));
        innerTable.AddRow(new AhTableRow(new B("Total Files:"), fileDetails));

        pageContent.Add(

            new TitledContainer(
                new TitledContainerHeading("Artifact Details", new A(downloadUrl, "download as zip") { Visible = exists }),
                new TwoColumnContainer(
                    new Div(
                        new AhTable(
                            new AhTableRow(new B("Name:"), this.ArtifactName),
                            new AhTableRow(new B("Application:"), artifact.ApplicationName),
                            new AhTableRow(new B("Build:"), artifact.ReleaseNumber + " Build " + artifact.BuildNumber)
                        )
                    ),
                    new Div(
                        innerTable
                    )
                )
            )
            {
                // Artifact details appear only at the root (null Path or "/"); inside a subfolder
                // only the file list is shown.
                Visible = this.Path == null || this.Path == "/"
            },
            new TitledContainer(
                "Browse Files " + (this.Path == null ? string.Empty : "(" + this.Path + ")"),
                table
            )
        );
    }

    protected override ApplicationNavigationBanner GetBanner(BuildPageTabs tabs)
    {
        var banner = base.GetBanner(tabs);

        // Adds an "Artifacts" link after the base banner entries, pointing to the build's artifact
        // list.
        banner.Add("Artifacts", ListBuildArtifactsPage.BuildUrl(this.Build));

        return banner;
    }

    /// <summary>
    /// This runs outside the page, so the query values are checked and the Builds_ViewBuild
    /// privilege is validated here against the artifact's own application.
    /// </summary>
    [AjaxMethod, ForceManualTaskValidation]
    public static async Task DownloadFileAsync(AhHttpContext context)
    {
        // A missing or non-numeric buildId, or a blank artifact name or file, ends the request
        // with FileNotFoundException before any lookup.
        var buildId = AH.ParseInt(context.Request.QueryString["buildId"]);
        var artifactName = context.Request.QueryString["artifactName"];
        var file = context.Request.QueryString["file"];

        if (buildId == null || string.IsNullOrWhiteSpace(artifactName) || string.IsNullOrWhiteSpace(file))
            throw new FileNotFoundException($"Cannot find {file} in {artifactName}");

        var artifact = await Artifact.GetArtifactAsync(buildId.Value, artifactName);
        // The privilege check uses the application taken from the artifact itself, not one
        // supplied in the query.
        WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Builds_ViewBuild, applicationId: artifact.ApplicationId);

        using var files = await artifact.OpenZipAsync(context.CancellationToken);
        // The file value is the normalized full name written by addFileRow, so it is looked up as
        // an exact entry name in the zip.
        var fileEntry = files.GetEntry(file);

        // The entry stream is wrapped together with the entry's length and sent as a binary
        // attachment under the entry's own file name.
        using var stream = new Privobex.IO.PositionStream(fileEntry.Open(), fileEntry.Length);
        await context.Response.TransmitStreamAsync(stream, fileEntry.Name, "application/octet-stream");
    }
    protected override void AddSideBySideResources()
    {
        // Loads the stylesheet that styles the "artifact-files" table and its file and folder
        // icons.
        this.IncludeClientResource(new StylesheetResource("/pages/artifacts/browseartifactpage.cs.css"));
    }

    /// <summary>
    /// For "a/b/c.txt" the last slash is at index 3, so the directory is "/a/b/"; a name with no
    /// slash returns "/", the root.
    /// </summary>
    internal static string GetDir(ZipArchiveEntry entry)
    {
        var fullName = entry.NormalizedFullName();
        int index = fullName.LastIndexOf('/');
        if (index < 0)
            return "/";

        return NormalizeDirPath(fullName[..index]);
    }

    /// <summary>
    /// Null stays null so callers can pass the root's null path through; otherwise "a/b" and
    /// "/a/b/" both become "/a/b/".
    /// </summary>
    internal static string NormalizeDirPath(string path)
    {
        if (path == null)
            return null;

        return "/" + path.Trim('/') + "/";
    }
}
