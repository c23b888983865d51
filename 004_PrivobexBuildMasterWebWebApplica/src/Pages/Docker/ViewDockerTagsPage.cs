/*
 * Lists the Docker image tags stored in the ProGet repositories connected to an application, with
 * one table row per tag. It first gathers the application's connections and narrows them by the
 * optional repository-name query argument. It then reads each repository's tags through the
 * registry's v2 API. Each tag is joined to the container attached to that connection with the same
 * tag name, and through it to a build. A static helper looks up which servers run an image digest.
 * It is also marked internal so other pages can reuse it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers;
using Privobex.Docker;
using Privobex.Extensions.SecureResources;
using Privobex.Extensibility.Credentials;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Docker;

[PageTitle("Docker Tags")]
[CanonicalUrl("/docker-tags")]
[SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
internal sealed class ViewDockerTagsPage : BuildMasterSimplePage, IApplicationHandler, IHttpAsyncHandler
{
    /// <summary>
    /// Optional; when absent or whitespace, every ProGet connection of the application is shown,
    /// otherwise only the one whose name matches case-insensitively.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string DockerRepositoryName { get; set; }

    public ApplicationId ApplicationId { get; set; }

    public static string BuildUrl(int applicationId) => BuildUrlBase<ViewDockerTagsPage>(applicationId);

    protected override async Task CreateChildControlsAsync()
    {
        var table = new AhTable(
            new AhTableHeaderRow(
                "Image & Tag",
                "Created",
                "Digest",
                "Git Commit",
                "Build",
                "Servers"
            )
        );

        // Only connections whose repository is a ProGet repository are kept, because the tag and
        // overview URLs below are built in ProGet's path layout.
        var relevantConnections = DockerRepositoryConnection.GetConnections(this.ApplicationId)
            .Where(r => r.DockerRepository is ProGetDockerRepository && (string.IsNullOrWhiteSpace(this.DockerRepositoryName) || r.ConnectionName.Equals(this.DockerRepositoryName, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // Returning here means neither the table nor the repository filter is rendered; only the
        // error box appears.
        if (relevantConnections.Count <= 0)
        {
            this.MainContent.Add(
                new ContentContainer(
                    new InfoBox(InfoBoxType.Error, "No Docker repository connections have been configured for this application.")
                )
            );
            return;
        }

        var containers = DB.Containers_GetContainers(ApplicationId: ApplicationId).ToList();

        foreach (var connection in relevantConnections)
        {
            var proGetRepository = connection.DockerRepository as ProGetDockerRepository;
            // A connection with no ProGet service has no base URL for the registry client or the
            // links, so it is skipped rather than failing the page.
            if (proGetRepository is null || connection.ProGetService is null)
                continue;

            var client = new DockerRegistryClient($"{connection.ProGetService.ServiceUrl.TrimEnd('/')}/v2", proGetRepository.GetDockerCredentials(new CredentialResolutionContext(this.ApplicationId)));
            // The registry repository path is the feed name followed by the repository name. For
            // feed "images/" and repository "app", the path is "images/app".
            var tags = await client.GetRepositoryTagsAsync($"{proGetRepository.FeedName.TrimEnd('/')}/{proGetRepository.RepositoryName}", this.Context.CancellationToken).ToListAsync();

            foreach (var tag in tags)
            {
                // Only the first attached container whose tag name matches ignoring case is used.
                // The build query runs only when such a container exists.
                var c = connection.AttachedContainers.FirstOrDefault(c => c.Tag_Name.Equals(tag.Name, StringComparison.OrdinalIgnoreCase));
                var b = c is null ? null : DB.Builds_GetBuildById(c?.Build_Id);
                // The digest cell shows the hash shortened by ToHashString to 12 characters, or
                // "-" when that comes back empty, and keeps the full digest as the tooltip.
                table.AddRow(
                    new AhTableRow(
                        new A($"{connection.ProGetService.ServiceUrl.TrimEnd('/')}/containers/tags/{proGetRepository.FeedName.TrimEnd('/')}/{proGetRepository.RepositoryName}/{tag.Name}/overview", $"{proGetRepository.RepositoryName}:{tag.Name}") { Target = "_blank" },
                        tag.CreatedDate.FormatUtcDateTime(DateTimeFormat.DateAndTime),
                        new Span(AH.CoalesceString(DockerRepositoryConnection.ToHashString(tag.Digest, 12), "-")) { Title = tag.Digest },
                        b is not null && b.GitCommit.HasValue ? new GitCommitHyperlink(b) : "-",
                        b is not null ? new BuildHyperlink(b) : "-",
                        ServersWithContainerTag(tag.Digest)
                    )
                );
            }
        }

        // The placeholder spans only three of the six columns. It appears when no connection
        // produced any tag, including when every connection was skipped.
        if (table.Body.Rows.Count == 0)
        {
            table.AddRow(
                new AhTableRow(
                    new AhTableCell("No tags found.") { ColumnSpan = 3 }
                )
            );
        }

        // The "any" option has an empty value, which maps back to a blank DockerRepositoryName and
        // therefore to all connections.
        var repoSelect = new Select(new Option("any", ""), relevantConnections.Select(c => new Option(c.ConnectionName)));
        var filter = new SimpleFilter(table);
        filter.Add("DockerRepositoryName", repoSelect);
        this.HeadContent.Add(
            filter
        );

        // The repository selector in the banner is hidden when there is only one connection, since
        // filtering would change nothing.
        this.MainContent.Add(
            new ApplicationNavigationBanner(this.ApplicationId, this.Title, new BannerSection("Docker Repository", repoSelect) { Visible = relevantConnections.Count > 1 })
            {
                {"Settings", ApplicationAllSettingsPage.BuildUrl(this.ApplicationId) },
            },

            new ContentContainer(
                new BorderBox(
                    table
                )
            )
        );
    }

    /// <summary>
    /// The result is either a "-" span or a link to the server list. When more than four servers
    /// run the digest, only the first four names are shown, followed by ", ...". For six servers
    /// that gives four names and ", ...", while the tooltip joins all six entries.
    /// </summary>
    internal static object ServersWithContainerTag(string digest)
    {
        if (string.IsNullOrWhiteSpace(digest))
            return new Span("-") { Title = "No Servers running this image" };

        var serverApps = DB.Servers_GetContainersByDigest(digest);

        if (serverApps.Count > 0)
        {
            var serverNames = string.Join(", ", serverApps.Take(4).Select(s => s.Server_Name));
            if (serverApps.Count > 4)
                serverNames += ", ...";

            return new A(ListServersPage.BuildUrl(), serverNames)
            {
                Title = string.Join(", ", serverApps),
            };
        }

        return new Span("-") { Title = "No Servers running this image" };
    }
}
