/*
 * Lists a registry repository's tags with their manifest digest and image creation date through
 * the registry HTTP API. GetRepositoryTagsAsync walks the tag list page by page, following Link
 * headers. For each tag, GetManifestInfoAsync reads the manifest; for a multi-platform index it
 * reads the first platform's manifest, and then the config blob to get the date. Every request
 * goes through SendAsync, which keeps the authorization header on the instance: it is null until
 * the first 401, then AuthenticateAsync builds a Basic or Bearer header, and later requests reuse
 * it. Tags are yielded one by one, so each tag's requests run only as the caller enumerates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Privobex.Extensions.Credentials;

namespace Privobex.Docker
{
    /// <summary>Reads a container registry over the registry HTTP API v2.</summary>
    public sealed class DockerRegistryClient
    {
        /// <summary>
        /// One HttpClient is shared by all instances; authorization travels on each request rather
        /// than on the client.
        /// </summary>
        private static readonly HttpClient http = new();
        /// <summary>
        /// Sent as the Accept header for manifests, so the registry may answer with a Docker v2 or
        /// OCI manifest, or a manifest list or index, which the code below handles.
        /// </summary>
        private const string ManifestTypes = "application/vnd.docker.distribution.manifest.v2+json, application/vnd.docker.distribution.manifest.list.v2+json, application/vnd.oci.image.manifest.v1+json, application/vnd.oci.image.index.v1+json";

        private readonly string apiUrl;
        private readonly UsernamePasswordCredentials credentials;
        /// <summary>
        /// Reused by every later request of this instance once a 401 has set it, and replaced on
        /// the next 401.
        /// </summary>
        private AuthenticationHeaderValue authorization;

        /// <param name="registryUrl">The registry's URL, with or without the trailing /v2.</param>
        /// <param name="credentials">Null for anonymous access.</param>
        public DockerRegistryClient(string registryUrl, UsernamePasswordCredentials credentials)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(registryUrl);
            var url = registryUrl.TrimEnd('/');
            // A URL ending in /v2/ is trimmed to end in /v2 and kept; any other gets /v2 appended,
            // so paths below can always be built as apiUrl/repository/….
            this.apiUrl = url.EndsWith("/v2", StringComparison.OrdinalIgnoreCase) ? url : url + "/v2";
            this.credentials = credentials;
        }

        /// <summary>The tags of <paramref name="repositoryName"/> in registry order, each with its manifest digest and image creation date.</summary>
        public async IAsyncEnumerable<DockerRegistryTag> GetRepositoryTagsAsync(string repositoryName, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(repositoryName);
            // Docker Hub keeps its official images under library/
            if (!repositoryName.Contains('/') && new Uri(this.apiUrl).Host.EndsWith("docker.com", StringComparison.OrdinalIgnoreCase))
                repositoryName = "library/" + repositoryName;

            // Pagination starts here; each later page's URL comes from the previous response's
            // Link header.
            var next = $"{this.apiUrl}/{repositoryName}/tags/list";
            while (next is not null)
            {
                using var response = await this.SendAsync(next, null, cancellationToken).ConfigureAwait(false);
                // The next page is taken before the body is read; a missing rel="next" link gives
                // null and ends the loop.
                next = NextPageUrl(response);
                // A tags value that is absent or JSON null is not a JArray, so the page yields no
                // tags.
                var tags = JObject.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false))["tags"] as JArray;
                foreach (var name in tags?.Select(t => (string)t) ?? [])
                {
                    // Each tag costs two to four further requests, made one after another before
                    // the tag is yielded.
                    var (digest, created) = await this.GetManifestInfoAsync(repositoryName, name, cancellationToken).ConfigureAwait(false);
                    yield return new DockerRegistryTag(name, digest, created);
                }
            }
        }

        private async Task<(string digest, DateTime? created)> GetManifestInfoAsync(string repositoryName, string reference, CancellationToken cancellationToken)
        {
            using var response = await this.SendAsync($"{this.apiUrl}/{repositoryName}/manifests/{reference}", ManifestTypes, cancellationToken).ConfigureAwait(false);
            // The digest comes from the response header, so for a multi-platform image it is the
            // index's digest, not the digest of the platform image read below.
            var digest = response.Headers.TryGetValues("Docker-Content-Digest", out var values) ? values.FirstOrDefault() : null;
            var manifest = JObject.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));

            // an index (multi-platform image) names no config: the first platform's image gives the date
            if (manifest["config"] is null && manifest["manifests"] is JArray platforms && platforms.Count > 0)
            {
                // Only the first listed platform is read, and its manifest replaces the index for
                // the config lookup.
                using var platformResponse = await this.SendAsync($"{this.apiUrl}/{repositoryName}/manifests/{(string)platforms[0]["digest"]}", ManifestTypes, cancellationToken).ConfigureAwait(false);
                manifest = JObject.Parse(await platformResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            }

            DateTime? created = null;
            // No config digest leaves created null while the digest is still returned.
            if ((string)manifest["config"]?["digest"] is string configDigest)
            {
                using var configResponse = await this.SendAsync($"{this.apiUrl}/{repositoryName}/blobs/{configDigest}", null, cancellationToken).ConfigureAwait(false);
                var config = JObject.Parse(await configResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
                // Newtonsoft may already have turned the date string into a Date token;
                // serializing it and trimming the quotes gives text for TryParse either way. The
                // result is stored as UTC.
                if (config["created"] is JToken c && c.Type is JTokenType.Date or JTokenType.String && DateTimeOffset.TryParse(c.ToString(Newtonsoft.Json.Formatting.None).Trim('"'), out var d))
                    created = d.UtcDateTime;
            }

            return (digest, created);
        }

        // sends a GET; on 401 it authenticates as the registry asks (Basic, or a Bearer token from its realm) and retries once
        private async Task<HttpResponseMessage> SendAsync(string url, string accept, CancellationToken cancellationToken)
        {
            // attempt counts sends: a 401 on the first send leads to one retry with new
            // authorization, and a second 401 falls through to the error below.
            for (int attempt = 0; ; attempt++)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                if (accept is not null)
                    request.Headers.TryAddWithoutValidation("Accept", accept);
                // Null until authentication, so the first request of an instance goes out with no
                // Authorization header.
                request.Headers.Authorization = this.authorization;

                var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
                if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                {
                    // The registry may send no challenge; AuthenticateAsync then falls back to
                    // Basic credentials, or null.
                    var challenge = response.Headers.WwwAuthenticate.FirstOrDefault();
                    response.Dispose();
                    this.authorization = await this.AuthenticateAsync(challenge, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                if (!response.IsSuccessStatusCode)
                {
                    var status = response.StatusCode;
                    response.Dispose();
                    throw new HttpRequestException($"The registry answered {(int)status} ({status}) to {url}.", null, status);
                }

                // The caller owns and disposes the response.
                return response;
            }
        }

        private async Task<AuthenticationHeaderValue> AuthenticateAsync(AuthenticationHeaderValue challenge, CancellationToken cancellationToken)
        {
            // The Basic value is base64 of user:password in UTF-8; without credentials it is null
            // and the token request below is anonymous.
            var basic = this.credentials is null ? null : new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{this.credentials.UserName}:{AH.Unprotect(this.credentials.Password)}")));
            // A missing or non-Bearer challenge gets Basic directly.
            if (challenge is null || !string.Equals(challenge.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase))
                return basic;

            var parameters = ParseChallenge(challenge.Parameter);
            if (!parameters.TryGetValue("realm", out var realm))
                return basic;

            // Every parameter but realm becomes the token query, escaped:
            // service="s",scope="repository:a:pull" gives service=s&scope=repository%3Aa%3Apull.
            var query = string.Join("&", parameters.Where(p => p.Key != "realm").Select(p => $"{p.Key}={Uri.EscapeDataString(p.Value)}"));
            using var request = new HttpRequestMessage(HttpMethod.Get, query.Length > 0 ? $"{realm}?{query}" : realm);
            request.Headers.Authorization = basic;
            using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // A refused token request throws here rather than retrying.
            response.EnsureSuccessStatusCode();
            var body = JObject.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            // The token is read from token, or from access_token if token is absent.
            return new AuthenticationHeaderValue("Bearer", (string)body["token"] ?? (string)body["access_token"]);
        }

        private static Dictionary<string, string> ParseChallenge(string parameter)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Only key="value" pairs are read; an unquoted value is skipped, keys match ignoring
            // case, and a repeated key keeps its last value.
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(parameter ?? string.Empty, "(\\w+)=\"([^\"]*)\""))
                result[m.Groups[1].Value] = m.Groups[2].Value;
            return result;
        }

        // Link: </v2/foo/tags/list?n=100&last=x>; rel="next"
        private string NextPageUrl(HttpResponseMessage response)
        {
            if (!response.Headers.TryGetValues("Link", out var links))
                return null;

            foreach (var link in links)
            {
                var start = link.IndexOf('<');
                var end = link.IndexOf('>');
                if (start >= 0 && end > start && link.Contains("rel=\"next\"", StringComparison.OrdinalIgnoreCase))
                    return new Uri(new Uri(this.apiUrl), link[(start + 1)..end]).ToString();
            }

            return null;
        }
    }

    /// <summary>A tag of a registry repository.</summary>
    public sealed record DockerRegistryTag(string Name, string Digest, DateTime? CreatedDate);
}
