// The HTTP client of the stand-in CI server's and Git hosting's APIs (stubs/CIServerStandIn, stubs/GitHostingStandIn):
// the credentials' API URL, with their user name and password as basic authentication, and JSON lists read from it.
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using Privobex;
using Privobex.Extensibility.Credentials;

namespace ExtensionStandIn.PrivobexCore;

internal static class StandInServiceClient
{
    public static HttpClient Create(ServiceCredentials credentials, string userName, SecureString password, string service, bool ignoreCertificateErrors = false)
    {
        if (string.IsNullOrEmpty(credentials.ServiceUrl))
            throw new InvalidOperationException($"The {service}'s API URL is not set.");

        var client = SDK.CreateHttpClient(ignoreCertificateErrors ? new HttpClientCreationOptions { IgnoreServerCertificateErrors = true } : null);
        client.BaseAddress = new Uri(credentials.ServiceUrl.TrimEnd('/') + "/");
        if (!string.IsNullOrEmpty(userName))
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + AH.Unprotect(password))));
        return client;
    }

    public static async IAsyncEnumerable<T> GetAsync<T>(Func<HttpClient> create, string path, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var client = create();
        foreach (var item in await client.GetFromJsonAsync<T[]>(path, cancellationToken).ConfigureAwait(false))
            yield return item;
    }
}
