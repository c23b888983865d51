/*
 * Lists a remote repository's branches and default branch from git's smart-HTTP ref advertisement.
 * ReadAsync accepts only http(s) URLs, sends one GET for info/refs (with Basic auth when a user
 * name is given), and passes the raw body to Parse. Parse walks the pkt-lines. Each pkt-line
 * starts with four hex digits giving its length, and those four digits count toward it. Refs under
 * refs/heads/ with a parsable hash become branches, and the default branch comes from a
 * symref=HEAD capability.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Extensibility.Git
{
    /// <summary>
    /// A branch of a remote repository and the commit it points at.
    /// </summary>
    public sealed record GitRemoteBranch(string Name, GitObjectId Target);

    /// <summary>
    /// A pull request of a hosted repository.
    /// </summary>
    public sealed record GitPullRequest(string Id, string Title, string FromBranch, string ToBranch, bool Closed);

    /// <summary>
    /// Reads the refs a repository advertises over git's smart HTTP protocol (GET info/refs?service=git-upload-pack):
    /// pkt-lines of "hash refname", the first also carrying the server's capabilities, such as symref=HEAD:refs/heads/main.
    /// </summary>
    internal static class GitRemoteRefs
    {
        /// <summary>
        /// DefaultBranch is null when no symref=HEAD capability points under refs/heads/.
        /// </summary>
        public sealed record Refs(IReadOnlyList<GitRemoteBranch> Branches, string DefaultBranch);

        public static async Task<Refs> ReadAsync(string repositoryUrl, string userName, string password, bool ignoreCertificateErrors, CancellationToken cancellationToken)
        {
            if (!Uri.TryCreate(repositoryUrl, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                throw new NotSupportedException($"Remote branches can only be listed for http(s) repository URLs, not \"{repositoryUrl}\".");

            using var client = SDK.CreateHttpClient(new HttpClientCreationOptions { IgnoreServerCertificateErrors = ignoreCertificateErrors });
            using var request = new HttpRequestMessage(HttpMethod.Get, repositoryUrl.TrimEnd('/') + "/info/refs?service=git-upload-pack");
            if (!string.IsNullOrEmpty(userName))
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password)));

            using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // A non-success status throws here, before any parsing.
            response.EnsureSuccessStatusCode();
            return Parse(await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false));
        }

        public static Refs Parse(byte[] body)
        {
            var branches = new List<GitRemoteBranch>();
            string defaultBranch = null;
            int offset = 0;
            // Stops once fewer than four bytes remain, so a trailing fragment shorter than a
            // header is ignored.
            while (offset + 4 <= body.Length)
            {
                // Example: "003f" is 63 bytes for the whole pkt-line, header included, leaving a
                // 59-byte payload. Non-hex digits make this throw FormatException.
                int length = Convert.ToInt32(Encoding.ASCII.GetString(body, offset, 4), 16);
                // "0000" is a flush-pkt, which separates sections and carries no payload.
                if (length == 0)
                {
                    offset += 4;
                    continue;
                }
                // A length of 1 to 3 cannot hold its own header, and one past the body's end would
                // read out of range.
                if (length < 4 || offset + length > body.Length)
                    throw new InvalidDataException("The repository answered with a malformed ref advertisement.");

                var line = Encoding.UTF8.GetString(body, offset + 4, length - 4).TrimEnd('\n');
                offset += length;
                // Skips the opening "# service=git-upload-pack" announcement, which is not a ref.
                if (line.StartsWith('#'))
                    continue;

                // Only the first ref line carries a NUL, followed by its space-separated
                // capabilities.
                var parts = line.Split('\0', 2);
                if (parts.Length == 2)
                {
                    foreach (var capability in parts[1].Split(' '))
                    {
                        // Example: "symref=HEAD:refs/heads/main" yields "main". If several match,
                        // the last one wins.
                        if (capability.StartsWith("symref=HEAD:refs/heads/", StringComparison.Ordinal))
                            defaultBranch = capability["symref=HEAD:refs/heads/".Length..];
                    }
                }

                var refParts = parts[0].Split(' ', 2);
                // Skips tags, HEAD and other refs outside refs/heads/, as well as lines whose hash
                // GitObjectId.TryParse rejects.
                if (refParts.Length == 2 && refParts[1].StartsWith("refs/heads/", StringComparison.Ordinal) && GitObjectId.TryParse(refParts[0], out var id))
                    branches.Add(new GitRemoteBranch(refParts[1]["refs/heads/".Length..], id));
            }

            return new Refs(branches, defaultBranch);
        }
    }
}
