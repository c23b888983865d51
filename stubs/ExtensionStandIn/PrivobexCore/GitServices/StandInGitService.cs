// Stands in for the Git hosting connections of the PrivobexCore extension (a Git hosting product's service, credentials
// and repository): they talk to the Git hosting stand-in of stubs/GitHostingStandIn, which lists namespaces and
// repositories, serves the repositories over git's smart HTTP protocol and keeps their pull requests, as the Git
// connection pages, the Git repository pages and the service's resource monitor ask for them.
using System.ComponentModel;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.Git;

namespace ExtensionStandIn.PrivobexCore.GitServices;

[DisplayName("Git Hosting Stand-In")]
[Description("A Git hosting service of bare repositories kept in a folder (stubs/GitHostingStandIn).")]
public sealed class StandInGitService : GitService
{
    public override string ServiceName => "Git Hosting Stand-In";
    public override Type CredentialType => typeof(StandInGitCredentials);
    public override Type RepositoryType => typeof(StandInGitRepository);
    public override string ApiUrlPlaceholderText => "e.g. http://127.0.0.1:5061";

    public override IAsyncEnumerable<string> GetNamespacesAsync(GitServiceCredentials credentials, CancellationToken cancellationToken = default)
        => StandInGitClient.GetAsync<string>(credentials, "api/namespaces", cancellationToken);
    public override IAsyncEnumerable<string> GetRepositoryNamesAsync(GitServiceCredentials credentials, string serviceNamespace, CancellationToken cancellationToken = default)
        => StandInGitClient.GetAsync<string>(credentials, $"api/namespaces/{Uri.EscapeDataString(serviceNamespace)}/repositories", cancellationToken);
}

[DisplayName("Git Hosting Stand-In")]
[Description("The address of a Git hosting stand-in, with its user name and password.")]
public sealed class StandInGitCredentials : GitServiceCredentials
{
    public override async ValueTask<bool> ValidateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await StandInGitClient.GetAsync<string>(this, "api/namespaces", cancellationToken).ToListAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or UriFormatException)
        {
            this.Log(Privobex.Diagnostics.MessageLevel.Error, ex.Message);
            return false;
        }
    }
}

[DisplayName("Git Hosting Stand-In Repository")]
[Description("A repository of a Git hosting stand-in.")]
public sealed class StandInGitRepository : GitServiceRepository
{
    public override ValueTask<IGitRepositoryInfo> GetRepositoryInfoAsync(ICredentialResolutionContext context, CancellationToken cancellationToken = default)
    {
        var baseUrl = this.GetGitCredentials(context).ServiceUrl?.TrimEnd('/') ?? throw new InvalidOperationException("The Git hosting service's API URL is not set.");
        var path = Uri.EscapeDataString(this.Namespace) + "/" + Uri.EscapeDataString(this.RepositoryName);
        return ValueTask.FromResult<IGitRepositoryInfo>(new GitRepositoryInfo($"{baseUrl}/{path}.git", $"{baseUrl}/{path}"));
    }

    public override async IAsyncEnumerable<GitPullRequest> GetPullRequestsAsync(ICredentialResolutionContext context, bool includeClosed, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var pullRequest in StandInGitClient.GetAsync<GitPullRequest>(this.GetGitCredentials(context), this.ApiPath + "/pulls?all=" + (includeClosed ? "true" : "false"), cancellationToken).ConfigureAwait(false))
            yield return pullRequest;
    }

    /// <summary>Opens a pull request of <paramref name="source"/> into <paramref name="target"/>.</summary>
    public async Task<GitPullRequest> CreatePullRequestAsync(string title, string source, string target, ICredentialResolutionContext context, CancellationToken cancellationToken = default)
    {
        using var client = StandInGitClient.Create(this.GetGitCredentials(context));
        using var response = await client.PostAsJsonAsync(this.ApiPath + "/pulls", new GitPullRequest(null, title, source, target, false), cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"The Git hosting service refused the pull request ({(int)response.StatusCode}): {await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)}");
        return await response.Content.ReadFromJsonAsync<GitPullRequest>(cancellationToken).ConfigureAwait(false);
    }

    private string ApiPath => $"api/repositories/{Uri.EscapeDataString(this.Namespace)}/{Uri.EscapeDataString(this.RepositoryName)}";

    private GitServiceCredentials GetGitCredentials(ICredentialResolutionContext context)
        => this.GetCredentials(context) as GitServiceCredentials ?? throw new InvalidOperationException($"The repository {this.Namespace}/{this.RepositoryName} has no Git hosting credentials (\"{this.CredentialName}\").");
}

internal static class StandInGitClient
{
    public static HttpClient Create(GitServiceCredentials credentials) => StandInServiceClient.Create(credentials, credentials.UserName, credentials.Password, "Git hosting service", credentials.IgnoreCertificateCheck);

    public static IAsyncEnumerable<T> GetAsync<T>(GitServiceCredentials credentials, string path, CancellationToken cancellationToken) => StandInServiceClient.GetAsync<T>(() => Create(credentials), path, cancellationToken);
}
