// Stands in for the CI server connections of the PrivobexCore extension (a CI server product's service, credentials and
// project): they talk to the CI server stand-in of stubs/CIServerStandIn, which serves projects, their builds, each
// build's variables and artifacts from a folder, as the application's CI pages, CI builds pages and the service's
// resource monitor ask for them.
using System.ComponentModel;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using Privobex.Extensibility.CIServers;
using Privobex.Extensibility.Credentials;

namespace ExtensionStandIn.PrivobexCore.CIServers;

[DisplayName("CI Server Stand-In")]
[Description("A CI server of projects kept in a folder (stubs/CIServerStandIn).")]
public sealed class StandInCIService : CIService
{
    public override string ServiceName => "CI Server Stand-In";
    public override Type CredentialType => typeof(StandInCICredentials);
    public override Type ProjectType => typeof(StandInCIProject);
    public override Type ImportArtifactsOperationType => typeof(ImportCIArtifactsOperation);

    public override IAsyncEnumerable<CIProjectInfo> GetProjectsAsync(CIServiceCredentials credentials, CancellationToken cancellationToken = default)
        => StandInCIClient.GetAsync<CIProjectInfo>(credentials, "api/projects", cancellationToken);
}

[DisplayName("CI Server Stand-In")]
[Description("The address of a CI server stand-in, with its user name and password.")]
public sealed class StandInCICredentials : CIServiceCredentials
{
    public override async ValueTask<bool> ValidateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await StandInCIClient.GetAsync<CIProjectInfo>(this, "api/projects", cancellationToken).ToListAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or UriFormatException)
        {
            this.Log(Privobex.Diagnostics.MessageLevel.Error, ex.Message);
            return false;
        }
    }
}

[DisplayName("CI Server Stand-In Project")]
[Description("A project of a CI server stand-in.")]
public sealed class StandInCIProject : CIProject
{
    public override async IAsyncEnumerable<string> GetScopesAsync(ICredentialResolutionContext context, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var scopes = new HashSet<string>();
        await foreach (var build in this.GetBuildsAsync(context, cancellationToken).ConfigureAwait(false))
        {
            if (build.Scope != null && scopes.Add(build.Scope))
                yield return build.Scope;
        }
    }
    public override IAsyncEnumerable<CIBuildInfo> GetBuildsAsync(ICredentialResolutionContext context, CancellationToken cancellationToken = default)
        => StandInCIClient.GetAsync<CIBuildInfo>(this.GetCICredentials(context), $"api/projects/{Uri.EscapeDataString(this.ProjectId)}/builds", cancellationToken);
    public override async IAsyncEnumerable<KeyValuePair<string, string>> GetBuildVariablesAsync(string buildId, ICredentialResolutionContext context, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var client = StandInCIClient.Create(this.GetCICredentials(context));
        var variables = await client.GetFromJsonAsync<Dictionary<string, string>>($"api/projects/{Uri.EscapeDataString(this.ProjectId)}/builds/{Uri.EscapeDataString(buildId)}/variables", cancellationToken).ConfigureAwait(false);
        foreach (var variable in variables)
            yield return variable;
    }
    public override IAsyncEnumerable<string> GetBuildArtifactsAsync(string buildId, ICredentialResolutionContext context, CancellationToken cancellationToken = default)
        => StandInCIClient.GetAsync<string>(this.GetCICredentials(context), $"api/projects/{Uri.EscapeDataString(this.ProjectId)}/builds/{Uri.EscapeDataString(buildId)}/artifacts", cancellationToken);

    /// <summary>The contents of an artifact that a build kept.</summary>
    public async Task<byte[]> DownloadArtifactAsync(string buildId, string artifactName, ICredentialResolutionContext context, CancellationToken cancellationToken = default)
    {
        using var client = StandInCIClient.Create(this.GetCICredentials(context));
        return await client.GetByteArrayAsync($"api/projects/{Uri.EscapeDataString(this.ProjectId)}/builds/{Uri.EscapeDataString(buildId)}/artifacts/{Uri.EscapeDataString(artifactName)}", cancellationToken).ConfigureAwait(false);
    }

    private CIServiceCredentials GetCICredentials(ICredentialResolutionContext context)
        => this.GetCredentials(context) as CIServiceCredentials ?? throw new InvalidOperationException($"The CI project {this.ProjectId} has no CI server credentials (\"{this.CredentialName}\").");
}

internal static class StandInCIClient
{
    public static HttpClient Create(CIServiceCredentials credentials) => StandInServiceClient.Create(credentials, credentials.UserName, credentials.Password, "CI server");

    public static IAsyncEnumerable<T> GetAsync<T>(CIServiceCredentials credentials, string path, CancellationToken cancellationToken) => StandInServiceClient.GetAsync<T>(() => Create(credentials), path, cancellationToken);
}
