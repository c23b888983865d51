/*
 * Starts an HttpListener on a free loopback port that answers login and management requests,
 * points the static AzureServiceCredentials URLs at it, and lists a principal's resource groups
 * and one group's web apps. The listener gives out a token only for the right client id and
 * secret. Any other request that lacks that bearer token gets 401, so the wrong-secret case ends
 * in HttpRequestException. The resulting group list shows that both subscriptions are visited in
 * order and that a nextLink page is followed.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Privobex;
using Privobex.Extensibility.Azure;
using Xunit;

namespace BuildMaster.Core.Tests.Extensibility;

/// <summary>
/// The Azure script template lists a principal's resource groups and web apps through the management API: signed in
/// with the principal's secret, across its subscriptions, following the API's next pages.
/// </summary>
public sealed class AzureServiceCredentialsTests
{
    [Fact]
    public async Task ResourceGroupsAndWebAppsOfEverySubscriptionAreListedAcrossPages()
    {
        using var api = new HttpListener();
        // HttpListener needs a concrete port in its prefix, so one is taken from the OS first.
        var port = FreePort();
        var root = $"http://127.0.0.1:{port}/";
        api.Prefixes.Add(root);
        api.Start();
        using var cancel = new CancellationTokenSource();
        _ = Task.Run(() => ServeAsync(api, root, cancel.Token));
        // The login URL ends in a slash so the server can match /login/tenant1/oauth2/v2.0/token.
        // In that path ServiceUrl is the tenant segment.
        AzureServiceCredentials.LoginUrl = root + "login/";
        AzureServiceCredentials.ManagementUrl = root + "arm/";
        var principal = new Principal { ServiceUrl = "tenant1", ApplicationId = "app1", Secret = AH.CreateSecureString("s3cret") };

        // Expected order is rg-a, rg-b, rg-c. The first page for s1 gives rg-a plus a nextLink
        // with page=2, that page gives rg-b, and then s2 gives rg-c.
        var groups = await principal.GetResourceGroups().ToListAsync();
        // Only the s1 path for rg-a returns sites. Any other path gets an empty value list, so
        // site-1 and site-2 can only come from s1.
        var sites = await principal.GetWebApps("rg-a").ToListAsync();

        Assert.Equal(["rg-a", "rg-b", "rg-c"], groups);
        Assert.Equal(["site-1", "site-2"], sites);
        await Assert.ThrowsAsync<System.Net.Http.HttpRequestException>(async () => await new Principal { ServiceUrl = "tenant1", ApplicationId = "app1", Secret = AH.CreateSecureString("wrong") }.GetResourceGroups().ToListAsync());
        cancel.Cancel();
    }

    /// <summary>
    /// A management API of two subscriptions (the first listing its groups over two pages) that answers only with the
    /// token it gave for the right secret.
    /// </summary>
    private static async Task ServeAsync(HttpListener api, string root, CancellationToken cancellationToken)
    {
        // Handles one request per pass, and the token is checked only between requests.
        while (!cancellationToken.IsCancellationRequested)
        {
            var context = await api.GetContextAsync();
            var path = context.Request.Url!.AbsolutePath;
            string body;
            if (path == "/login/tenant1/oauth2/v2.0/token")
            {
                // The token request is a form post. Both the client id and the secret must appear
                // in it, otherwise body stays null and the reply is 401.
                var form = await new System.IO.StreamReader(context.Request.InputStream).ReadToEndAsync();
                body = form.Contains("client_secret=s3cret") && form.Contains("client_id=app1") ? "{\"access_token\":\"tok\"}" : null;
            }
            else if (context.Request.Headers["Authorization"] != "Bearer tok")
                body = null;
            else
            {
                // Only requests that carry the bearer token reach here. The page=2 arm has to come
                // before the plain resourcegroups arm, because switch arms are tried in order and
                // the plain arm would match both.
                body = path switch
                {
                    "/arm/subscriptions" => "{\"value\":[{\"subscriptionId\":\"s1\"},{\"subscriptionId\":\"s2\"}]}",
                    "/arm/subscriptions/s1/resourcegroups" when context.Request.Url.Query.Contains("page=2") => "{\"value\":[{\"name\":\"rg-b\"}]}",
                    "/arm/subscriptions/s1/resourcegroups" => "{\"value\":[{\"name\":\"rg-a\"}],\"nextLink\":\"" + root + "arm/subscriptions/s1/resourcegroups?page=2\"}",
                    "/arm/subscriptions/s2/resourcegroups" => "{\"value\":[{\"name\":\"rg-c\"}]}",
                    "/arm/subscriptions/s1/resourceGroups/rg-a/providers/Microsoft.Web/sites" => "{\"value\":[{\"name\":\"site-1\"},{\"name\":\"site-2\"}]}",
                    _ => "{\"value\":[]}"
                };
            }
            // A null body means refused, which is sent as 401 with an empty payload. Anything else
            // is sent as 200 with the JSON.
            context.Response.StatusCode = body == null ? 401 : 200;
            var bytes = Encoding.UTF8.GetBytes(body ?? "");
            await context.Response.OutputStream.WriteAsync(bytes, cancellationToken);
            context.Response.Close();
        }
    }

    private static int FreePort()
    {
        // Binding to port 0 makes the OS pick a free port. Its number is read, and the listener is
        // stopped so HttpListener can use the port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private sealed class Principal : AzureServiceCredentials
    {
        /// <summary>
        /// Validation plays no part in listing, so it returns true.
        /// </summary>
        public override ValueTask<bool> ValidateAsync(CancellationToken cancellationToken = default) => ValueTask.FromResult(true);
    }
}
