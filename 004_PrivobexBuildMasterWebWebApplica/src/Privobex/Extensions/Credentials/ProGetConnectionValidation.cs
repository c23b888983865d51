using System;
using System.Net.Http;
using System.Threading.Tasks;
using Privobex.Web;

namespace Privobex.Extensions.Credentials
{
    public static class ProGetConnectionValidation
    {
        /// <summary>
        /// The connection as the connection page checks it: the server's health endpoint answers to these credentials;
        /// otherwise why not, as the validation message.
        /// </summary>
        public static async Task<ValidationResults> ValidateConnectionAsync(this ProGetServiceCredentials credentials)
        {
            try
            {
                var health = await credentials.GetClient().GetInstanceHealthAsync().ConfigureAwait(false);
                return health.ServiceStatus is null or "OK" ? ValidationResults.Valid : new ValidationResults(false, $"ProGet reports its service status as {health.ServiceStatus}.");
            }
            catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException or UriFormatException)
            {
                return new ValidationResults(false, "ProGet could not be reached with these credentials: " + ex.Message);
            }
        }
    }
}
