/*
 * Renders a build's artifacts page with up to three sections: stored artifacts, attached packages
 * and attached containers. If all three collections are empty, it shows only an info box with an
 * optional upload button and stops. Otherwise the artifact table is always shown, and the package
 * and container tables appear only when they have rows. Package and container rows delete through
 * the static Ajax handlers at the end, while artifact rows delete through the purge page.
 */
using System.Threading.Tasks;
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Artifacts;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.WebApplication.Pages.Builds;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.SecureResources;
using Privobex.Extensions.PackageSources;
using Privobex.Extensions.SecureResources;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Tables = Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds;

[BuildPageUrl("artifacts")]
[PageTitle("Artifacts")]
[SecuredTaskRequired(BuildMasterSecuredTask.Builds_ViewBuild)]
[ApplicationNavigationCategory(PrimaryApplicationNavigationCategory.Builds)]
internal sealed class ListBuildArtifactsPage : BuildPageBase
{
    public static string BuildUrl(Tables.Builds_Extended build)
    {
        return BuildPageBuildUrl<ListBuildArtifactsPage>(build.Application_Id, build.Build_Id, build.Release_Number, build.Build_Number);
    }

    protected override async Task AddPageContentAsync(SimpleControlCollection pageContent)
    {
        // All three collections must be empty to take this early-return path; any single artifact,
        // package or container skips it.
        if (this.Model.BuildArtifacts.Count == 0 && this.Model.Packages.Count == 0 && this.Model.Containers.Count == 0)
        {
            pageContent.Add(InfoBox.Info(
                new H2("No artifacts found"),
                new P("There are no artifacts associated with this build. This typically means that an artifact wasn't created during the build process due to an error."),
                new ActionButtonContainer(
                    new ButtonLink(SelectArtifactPage.BuildUrl(this.Build.Build_Id), "Upload Artifact")
                    {
                        Visible = this.Build.BuildStatus_Name == BuildStatus.Active && this.Model.CanManage()
                    }.ToModalLink()
                )
            ));

            return;
        }

        // Right-aligns the last column of every table on the page, which holds the delete buttons.
        this.HeadContent.Add(new StyleBlock(".ah-table td:last-child { text-align:right }"));

        pageContent.Add(await this.BuildArtifacts());

        if (this.Model.Packages.Count > 0)
        {
            // Sources are resolved once with the build application's credentials. Each package is
            // then matched against this list by comparing the source id's string form with
            // PackageSource_Name.
            var packageSources = await AhPackages.GetPackageSourcesAsync(new CredentialResolutionContext(this.Build.Application_Id)).ToListAsync(this.Context.CancellationToken);

            var tblPackages = new AhTable(new AhTableHeaderRow("Package", "Type", "Created", ""));
            foreach (var package in this.Model.Packages)
            {
                var packageSource = packageSources.FirstOrDefault(s => s.SourceId.ToString() == package.PackageSource_Name);

                // Null when no source matched or the source gives no view URL, in which case the
                // row shows plain name and version text.
                var viewPackageUrl = packageSource?.GetViewPackageUrl(package.Package_Name, package.Version_Text);


                tblPackages.AddRow(
                    viewPackageUrl is not null
                        ? new A(viewPackageUrl, $"{package.Package_Name} {package.Version_Text}") { Target = "_blank" }
                        : $"{package.Package_Name} {package.Version_Text}",
                    PackageTypes.GetName(package.PackageType_Code),
                    package.AddedToBuildIn_Execution_Id != null ? new A(ExecutionDetailsPage.BuildUrl(package.AddedToBuildIn_Execution_Id.Value), "#" + package.AddedToBuildIn_Execution_Id) : new I("manually"),
                    new SmallDeleteActionButton(ActionHandlerDirective.Create<int>(DeleteAttachedPackage, package.Package_Id))
                    {
                        ConfirmationMessage = "Are you sure you want to remove this attached package?",
                        UpdateOnClose = tblPackages
                    }
                );
            }

            pageContent.Add(
                new TitledContainer(
                    new TitledContainerHeading("Attached Packages", new A(Privobex.BuildMaster.WebApplication.Pages.Builds.AddPackagePage.BuildUrl(this.BuildId), "manually add").ToModalLink()),
                    tblPackages
                )
            );
        }

        if (this.Model.Containers.Count > 0)
        {
            // Connections are looked up for the build's application and matched to each container
            // by connection name against SecureResource_Name.
            var packageSources = DockerRepositoryConnection.GetConnections(this.Model.Build.Application_Id);

            var tblPackages = new AhTable(new AhTableHeaderRow("Image & Tag", "Digest", "Created", ""));
            foreach (var container in this.Model.Containers)
            {
                var packageSource = packageSources.FirstOrDefault(s => s.ConnectionName == container.SecureResource_Name);

                // There are three outcomes. A ProGet repository with a known service gives a link
                // shaped service/containers/tags/feed/repository/tag/overview, with trailing
                // slashes trimmed from service and feed. Any other matched connection gives plain
                // repository:tag text. No match falls back to the container's own repository name.
                tblPackages.AddRow(
                    packageSource is not null
                        ? packageSource.DockerRepository is ProGetDockerRepository pr && packageSource.ProGetService is not null
                            ? new A($"{packageSource.ProGetService.ServiceUrl.TrimEnd('/')}/containers/tags/{pr.FeedName.TrimEnd('/')}/{pr.RepositoryName}/{container.Tag_Name}/overview", $"{packageSource.Repository}:{container.Tag_Name}") { Target = "_blank" }
                            : $"{packageSource.Repository}:{container.Tag_Name}"
                        : $"{container.Repository_Name}:{container.Tag_Name}",
                    new Span(DockerRepositoryConnection.ToHashString(container.Image_Digest, 12).CoalesceString("-")) { Title = container.Image_Digest.CoalesceString("-") },
                    container.AddedToBuildIn_Execution_Id != null ? new A(ExecutionDetailsPage.BuildUrl(container.AddedToBuildIn_Execution_Id.Value), "#" + container.AddedToBuildIn_Execution_Id) : new I("manually"),
                    new SmallDeleteActionButton(ActionHandlerDirective.Create<int>(DeleteAttachedContainer, container.Container_Id))
                    {
                        ConfirmationMessage = "Are you sure you want to remove this attached container?",
                        UpdateOnClose = tblPackages
                    }
                );
            }

            pageContent.Add(
                new TitledContainer(
                    new TitledContainerHeading("Attached Containers", new A(Privobex.BuildMaster.WebApplication.Pages.Builds.AddContainerPage.BuildUrl(this.BuildId), "manually add").ToModalLink()),
                    tblPackages
                )
            );
        }
    }

    private async Task<TitledContainer> BuildArtifacts()
    {
        // Permission is checked once and reused for every row's delete button.
        bool canManage = this.Model.CanManage();

        var tblArtifacts = new AhTable(new AhTableHeaderRow("Name", "Size", "# Files", "Created", ""));
        foreach (var artifactInfo in this.Model.BuildArtifacts)
        {
            var artifact = new Artifact(artifactInfo);

            object size;
            // Storage errors are caught per artifact, so one unreadable artifact shows an error
            // block instead of failing the whole page.
            try
            {
                // A missing file gives a warning block. A null size becomes 0 through
                // GetValueOrDefault before formatting.
                size = await artifact.FileExistsAsync()
                    ? AH.FormatSize((await artifact.GetFileSizeAsync()).GetValueOrDefault())
                    : new InfoBlock("Unknown")
                    {
                        Title = "File no longer accessible or deleted",
                        BlockType = InfoBlockType.Warning
                    };
            }
            catch (Exception ex)
            {
                size = new InfoBlock("Unknown")
                {
                    Title = "Error: " + ex.Message,
                    BlockType = InfoBlockType.Error
                };
            }

            // The formatted time is a string here, which makes the later cast valid when it
            // becomes link text to the producing execution.
            object createdAt = WUtil.FormatUtcDateTime(artifact.Created);
            if (artifactInfo.Execution_Id is not null)
                createdAt = new A(ExecutionDetailsPage.BuildUrl(artifactInfo.Execution_Id.Value), (string)createdAt);

            // File counting is deferred to an Ajax render, with a please-wait placeholder shown
            // until it loads.
            var filesCount = new AjaxContentRenderer(new Controls.FileCountDisplay(artifactInfo))
            {
                LoadingContent = new InfoBlock("Reading artifact...")
                {
                    BlockType = InfoBlockType.PleaseWait
                }
            };

            // One registration is added to the head for each row, tying this row's counter to the
            // table's partial rendering.
            this.HeadContent.Add(new PartialRenderSetRegistration(tblArtifacts, filesCount));
            tblArtifacts.AddRow(
                new AhTableRow(
                    new A(BrowseArtifactPage.BuildUrl(this.Build, artifact.Name), artifact.Name) { Title = artifactInfo.Artifact_Path },
                    new Span(size),
                    new AhTableCell(filesCount),
                    createdAt,
                    new AhTableCell(
                        new SimplePageControl(new Privobex.BuildMaster.Web.Controls.SmallDeleteButton
                        {
                            Href = PurgeArtifactPage.BuildUrl(artifact.BuildId, artifact.Name),
                            UpdateOnClose = tblArtifacts
                        })
                        {
                            // The delete button is hidden unless the user can manage the build. It
                            // opens the purge page and refreshes the table when that closes.
                            Visible = canManage
                        }
                    )
                )
            );
        }

        // The manual upload link is included in the heading whether or not the table has rows.
        return new TitledContainer(
            new TitledContainerHeading("Build Artifacts", new A(Applications.Builds.UploadArtifactPage.BuildUrl(this.BuildId), "manually upload").ToModalLink()),
            tblArtifacts
        );
    }

    /// <summary>
    /// Removes the package record by id and is reached only through the confirmed delete buttons in
    /// the package table.
    /// </summary>
    [AjaxMethod]
    private static void DeleteAttachedPackage(int packageId)
    {
        DB.Packages_DeletePackage(packageId);
    }

    /// <summary>
    /// Removes the container record by id and is reached only through the confirmed delete buttons
    /// in the container table.
    /// </summary>
    [AjaxMethod]
    private static void DeleteAttachedContainer(int containerId)
    {
        DB.Containers_DeleteContainer(containerId);
    }
}
