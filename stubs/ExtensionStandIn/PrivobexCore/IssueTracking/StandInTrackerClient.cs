// Stands in for the extension's client of an issue tracker's API: it calls the issue tracker stand-in of
// stubs/IssueTrackerStandIn (no outside product's API) at the credentials' URL, as their user.
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using Privobex;

namespace PrivobexCore.IssueTracking;

internal sealed class StandInTrackerClient(StandInIssueTrackerCredentials credentials) : IDisposable
{
    private readonly HttpClient http = CreateHttpClient(credentials);

    public Task<string[]> GetNamespacesAsync(CancellationToken cancellationToken) => this.GetAsync<string[]>("api/namespaces", cancellationToken);
    public Task<string[]> GetProjectNamesAsync(string ns, CancellationToken cancellationToken) => this.GetAsync<string[]>($"api/namespaces/{Uri.EscapeDataString(ns ?? string.Empty)}/projects", cancellationToken);
    public Task<StandInVersion[]> GetVersionsAsync(string ns, string name, CancellationToken cancellationToken) => this.GetAsync<StandInVersion[]>(ProjectPath(ns, name) + "/versions", cancellationToken);
    public Task<StandInIssue[]> GetIssuesAsync(string ns, string name, string version, CancellationToken cancellationToken)
        => this.GetAsync<StandInIssue[]>(ProjectPath(ns, name) + "/issues?version=" + Uri.EscapeDataString(version ?? string.Empty), cancellationToken);

    public async Task PutVersionAsync(string ns, string name, string version, bool closed, CancellationToken cancellationToken)
        => await EnsureSuccessAsync(await this.http.PutAsJsonAsync(ProjectPath(ns, name) + "/versions/" + Uri.EscapeDataString(version), new { closed }, cancellationToken));
    public async Task SetStatusAsync(string ns, string name, string issueId, string status, string comment, CancellationToken cancellationToken)
        => await EnsureSuccessAsync(await this.http.PostAsJsonAsync(ProjectPath(ns, name) + "/issues/" + Uri.EscapeDataString(issueId) + "/status", new { status, comment }, cancellationToken));

    public void Dispose() => this.http.Dispose();

    private async Task<T> GetAsync<T>(string path, CancellationToken cancellationToken)
    {
        using var response = await this.http.GetAsync(path, cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken);
    }

    /// <summary>An answer other than success throws with the tracker's own words.</summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"The issue tracker answered {(int)response.StatusCode} {response.ReasonPhrase}: {await response.Content.ReadAsStringAsync()}");
    }

    private static string ProjectPath(string ns, string name) => $"api/projects/{Uri.EscapeDataString(ns ?? string.Empty)}/{Uri.EscapeDataString(name ?? string.Empty)}";

    private static HttpClient CreateHttpClient(StandInIssueTrackerCredentials credentials)
    {
        if (!Uri.TryCreate(credentials.ServiceUrl?.TrimEnd('/') + "/", UriKind.Absolute, out var baseUri))
            throw new InvalidOperationException($"The issue tracker's URL \"{credentials.ServiceUrl}\" is not an absolute URL.");

        var http = SDK.CreateHttpClient();
        http.BaseAddress = baseUri;
        if (!string.IsNullOrEmpty(credentials.UserName))
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials.UserName + ":" + AH.Unprotect(credentials.Password))));
        return http;
    }
}

internal sealed record StandInVersion(string Name, bool Closed);
internal sealed record StandInIssue(string Id, string Title, string Status, string Version) : Privobex.Extensibility.IssueTrackers.IIssueTrackerIssue;
