/*
 * Shows a "view on ..." link to a Git repository's web page, filled in asynchronously. The
 * constructor wraps an empty link in an AjaxContentRenderer and gives it a link to the cached
 * browse URL as loading content. InitializeAsync later fills the empty link from fresh repository
 * info for the given browse target.
 */
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.Git;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls;

internal sealed class GitServiceAjaxBrowseLink : SimplePageControl
{
    private readonly GitConnection conn;
    private readonly GitBrowseTarget target;
    private readonly A a;

    public GitServiceAjaxBrowseLink(GitConnection connection, GitBrowseTarget target)
    {
        this.conn = connection;
        this.target = target;

        this.a = new();

        // Without a service or a cached browse URL, nothing is added to Controls, so the link a is
        // never rendered.
        if (connection.Service is null || string.IsNullOrEmpty(connection.AhCache.BrowseUrl))
            return;

        this.Controls.Add(new AjaxContentRenderer(this.a)
        {
            LoadingContent = new A(connection.AhCache.BrowseUrl, "view on " + connection.Service.ServiceName)
            {
                Target = "_blank"
            }
        });
    }

    protected override async Task InitializeAsync()
    {
        var repositoryInfo = await this.conn.Repository.GetRepositoryInfoAsync(new CredentialResolutionContext(this.conn.ResourceInfo.Application_Id, null), this.Page.Context.CancellationToken);
        // If the connection has no service, the link text falls back to "view on git".
        this.a.InnerText = "view on " + (this.conn.Service?.ServiceName ?? "git");
        this.a.Href = repositoryInfo.GetBrowseUrlForTarget(this.target);
        this.a.Target = "_blank";
    }
}
