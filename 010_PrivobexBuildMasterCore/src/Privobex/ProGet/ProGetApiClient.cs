using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.ProGet
{
    /// <summary>
    /// A feed of a ProGet server, as its management API lists it.
    /// </summary>
    public sealed record ProGetFeed(string Name, string FeedType, bool? CanPublish = null);

    /// <summary>What the server's health endpoint tells of it.</summary>
    public sealed record ProGetInstanceHealth(string ApplicationName, string VersionNumber, string ServiceStatus);

    /// <summary>Whether the credentials may read the server's SCA (projects, builds and their packages).</summary>
    public sealed record ProGetScaPermissions(bool CanView);

    /// <summary>
    /// Calls a ProGet server's HTTP API with an API key (X-ApiKey), or a user name and password (basic), or anonymously.
    /// </summary>
    public sealed class ProGetApiClient
    {
        private readonly Uri baseUri;
        private readonly string apiKey;
        private readonly string userName;
        private readonly string password;

        public ProGetApiClient(string serviceUrl, string apiKey = null, string userName = null, string password = null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(serviceUrl);
            this.baseUri = new Uri(serviceUrl.EndsWith('/') ? serviceUrl : serviceUrl + "/");
            this.apiKey = apiKey;
            this.userName = userName;
            this.password = password;
        }

        /// <summary>
        /// The server's feeds (GET api/management/feeds/list).
        /// </summary>
        public async IAsyncEnumerable<ProGetFeed> ListFeedsAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            using var client = SDK.CreateHttpClient();
            using var request = this.CreateRequest(HttpMethod.Get, "api/management/feeds/list");
            using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var feeds = JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)) as JsonArray ?? [];
            foreach (var feed in feeds)
            {
                if (feed is JsonObject o && (string)o["name"] is string name)
                    yield return new ProGetFeed(name, (string)o["feedType"], (bool?)o["canPublish"]);
            }
        }

        /// <summary>
        /// The server's health (GET health): its name, version and service status; failing when it can't be reached or refuses.
        /// </summary>
        public async Task<ProGetInstanceHealth> GetInstanceHealthAsync(CancellationToken cancellationToken = default)
        {
            var o = await this.GetJsonAsync("health", cancellationToken).ConfigureAwait(false) as JsonObject
                ?? throw new HttpRequestException("The server has no health endpoint.");
            return new ProGetInstanceHealth((string)o["applicationName"], (string)o["versionNumber"], (string)o["serviceStatus"]);
        }

        /// <summary>
        /// The server's feeds of packages and containers: every feed but asset directories.
        /// </summary>
        public IAsyncEnumerable<ProGetFeed> ListPackageAndDockerFeedsAsync(CancellationToken cancellationToken = default) =>
            this.ListFeedsAsync(cancellationToken).Where(f => !string.Equals(f.FeedType, "asset", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The server's asset directories.
        /// </summary>
        public IAsyncEnumerable<ProGetFeed> ListAssetFeedsAsync(CancellationToken cancellationToken = default) =>
            this.ListFeedsAsync(cancellationToken).Where(f => string.Equals(f.FeedType, "asset", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Whether the credentials may read the SCA API: it answers its project list (GET api/sca/projects) rather than refusing.
        /// </summary>
        public async Task<ProGetScaPermissions> GetScaPermissionsAsync(CancellationToken cancellationToken = default)
        {
            using var client = SDK.CreateHttpClient();
            using var request = this.CreateRequest(HttpMethod.Get, "api/sca/projects");
            using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            return new ProGetScaPermissions(response.IsSuccessStatusCode);
        }

        /// <summary>
        /// The server's Docker feeds.
        /// </summary>
        public async IAsyncEnumerable<ProGetFeed> ListDockerFeedsAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            await foreach (var feed in this.ListFeedsAsync(cancellationToken).ConfigureAwait(false))
            {
                if (string.Equals(feed.FeedType, "docker", StringComparison.OrdinalIgnoreCase))
                    yield return feed;
            }
        }

        /// <summary>
        /// The build of the project (GET api/sca/builds?project=&amp;version=); null when the server has no such build.
        /// </summary>
        public async Task<ProGetBuild> GetBuildAsync(string project, string version, CancellationToken cancellationToken = default)
        {
            var node = await this.GetJsonAsync($"api/sca/builds?project={Uri.EscapeDataString(project)}&version={Uri.EscapeDataString(version)}", cancellationToken).ConfigureAwait(false);
            return node is JsonObject o ? ProGetBuild.Read(o) : null;
        }

        /// <summary>
        /// The issues the server raised on the packages of the build (GET api/sca/issues?project=&amp;version=).
        /// </summary>
        public async IAsyncEnumerable<ProGetBuildIssue> ListBuildIssuesAsync(string project, string version, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var node = await this.GetJsonAsync($"api/sca/issues?project={Uri.EscapeDataString(project)}&version={Uri.EscapeDataString(version)}", cancellationToken).ConfigureAwait(false);
            foreach (var issue in (node as JsonArray ?? []).OfType<JsonObject>())
                yield return ProGetBuildIssue.Read(issue);
        }

        /// <summary>
        /// The server's page of the package.
        /// </summary>
        public string GetPackageViewUrl(string purl) => new Uri(this.baseUri, "purl?purl=" + Uri.EscapeDataString(purl ?? string.Empty)).ToString();

        private async Task<JsonNode> GetJsonAsync(string path, CancellationToken cancellationToken)
        {
            using var client = SDK.CreateHttpClient();
            using var request = this.CreateRequest(HttpMethod.Get, path);
            using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                return null;
            response.EnsureSuccessStatusCode();
            return JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        }

        private HttpRequestMessage CreateRequest(HttpMethod method, string path)
        {
            var request = new HttpRequestMessage(method, new Uri(this.baseUri, path));
            if (!string.IsNullOrEmpty(this.apiKey))
                request.Headers.Add("X-ApiKey", this.apiKey);
            else if (!string.IsNullOrEmpty(this.userName))
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(this.userName + ":" + this.password)));
            return request;
        }
    }
}
