/*
 * Tests DockerRegistryClient's tag listing against an in-process HttpListener that stands in for a
 * registry. The fake server answers any request without "Bearer t1" with a 401 and a
 * WWW-Authenticate challenge that points at its own /token endpoint. That endpoint gives out the
 * token only for service=reg. The tag list is split over two pages joined by a Link header, and
 * each manifest has a digest header and a config blob that holds a creation date. The assertions
 * show the client follows the challenge, the next link and the per-tag manifest and blob lookups.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Privobex.Docker;
using Xunit;

namespace BuildMaster.Core.Tests.Docker;

public class DockerRegistryClientTests
{
    [Fact]
    public async Task TagsFollowTokenChallengeAndPagesWithDigestAndDate()
    {
        // Binding to port 0 makes the OS pick a free port; stopping the probe releases it for the
        // HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var root = $"http://127.0.0.1:{port}";

        using var listener = new HttpListener();
        listener.Prefixes.Add(root + "/");
        listener.Start();
        var server = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once the listener is stopped, which ends the server loop.
                try { ctx = await listener.GetContextAsync(); } catch { return; }
                var path = ctx.Request.Url!.PathAndQuery;
                var res = ctx.Response;
                string body = "{}";
                if (path.StartsWith("/token"))
                    body = path.Contains("service=reg") ? "{\"token\":\"t1\"}" : "{}";
                else if (ctx.Request.Headers["Authorization"] != "Bearer t1")
                {
                    res.StatusCode = 401;
                    res.AddHeader("WWW-Authenticate", $"Bearer realm=\"{root}/token\",service=\"reg\",scope=\"repository:team/app:pull\"");
                }
                else if (path == "/v2/team/app/tags/list")
                {
                    res.AddHeader("Link", "</v2/team/app/tags/list?n=1&last=1.0>; rel=\"next\"");
                    body = "{\"tags\":[\"1.0\"]}";
                }
                else if (path == "/v2/team/app/tags/list?n=1&last=1.0")
                    body = "{\"tags\":[\"2.0\"]}";
                else if (path.StartsWith("/v2/team/app/manifests/"))
                {
                    // The digest is taken from the last three characters of the path:
                    // "/v2/team/app/manifests/1.0" gives "sha256:1.0", as the assertion expects.
                    res.AddHeader("Docker-Content-Digest", "sha256:" + path[^3..]);
                    body = "{\"config\":{\"digest\":\"sha256:cfg\"}}";
                }
                else if (path == "/v2/team/app/blobs/sha256:cfg")
                    body = "{\"created\":\"2024-05-01T12:00:00Z\"}";
                else
                    res.StatusCode = 404;

                var bytes = Encoding.UTF8.GetBytes(body);
                await res.OutputStream.WriteAsync(bytes);
                // Status stays 200 unless a branch above set 401 or 404.
                res.Close();
            }
        });

        var tags = await new DockerRegistryClient(root + "/v2", null).GetRepositoryTagsAsync("team/app").ToListAsync();
        listener.Stop();

        Assert.Equal(["1.0", "2.0"], tags.Select(t => t.Name));
        Assert.Equal(["sha256:1.0", "sha256:2.0"], tags.Select(t => t.Digest));
        // Both manifests point to the same config blob, so both tags get its created time as UTC.
        Assert.All(tags, t => Assert.Equal(new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc), t.CreatedDate));
    }
}
