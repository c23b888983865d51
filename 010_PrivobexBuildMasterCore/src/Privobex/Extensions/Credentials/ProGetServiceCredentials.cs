using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Documentation;
using Privobex.Extensibility.Credentials;
using Privobex.Serialization;

namespace Privobex.Extensions.Credentials
{
    /// <summary>
    /// A connection to a ProGet server: its URL and an API key, or a user name and password, or neither (anonymous).
    /// </summary>
    [DisplayName("ProGet")]
    public sealed class ProGetServiceCredentials : ServiceCredentials
    {
        /// <summary>
        /// The name a ProGet connection is first given.
        /// </summary>
        private const string DefaultName = "ProGet";

        [Persistent(Encrypted = true)]
        public string APIKey { get; set; }
        [Persistent]
        public string UserName { get; set; }
        [Persistent(Encrypted = true)]
        public string Password { get; set; }

        public override RichDescription GetDescription() => new("ProGet at ", new Hilite(this.ServiceUrl), " (", this.GetCredentialDescription(), ")");
        public override RichDescription GetCredentialDescription()
            => !string.IsNullOrEmpty(this.APIKey) ? new("API key") : !string.IsNullOrEmpty(this.UserName) ? new("user ", new Hilite(this.UserName)) : new("anonymous");

        /// <summary>
        /// The global ProGet connection: the one named "ProGet", else the first one stored; null when there is none.
        /// </summary>
        public static ProGetServiceCredentials TryCreateDefault()
        {
            var candidates = (from c in DB.Credentials_GetCredentials()
                              where c.Application_Id == null && c.Environment_Id == null && Persistence.IsTypeOrSubclass<ProGetServiceCredentials>(c.Configuration_Xml)
                              orderby string.Equals(c.Credential_Name, DefaultName, StringComparison.OrdinalIgnoreCase) descending, c.Credential_Id
                              select c).ToList();

            foreach (var c in candidates)
            {
                if (Persistence.TryDeserializeFromPersistedObjectXml<ProGetServiceCredentials>(c.Configuration_Xml, out var credentials, true))
                    return credentials;
            }

            return null;
        }

        /// <summary>
        /// The connection in words: the server and how it logs in.
        /// </summary>
        public string GetServiceDescription() => this.GetDescription().ToString();

        /// <summary>
        /// A client of the server's API that logs in with these credentials.
        /// </summary>
        public ProGet.ProGetApiClient GetClient() => new(this.ServiceUrl, this.APIKey, this.UserName, this.Password);

        /// <summary>
        /// Asks the server's health endpoint with these credentials; any answer other than success is logged and fails.
        /// </summary>
        public override async ValueTask<bool> ValidateAsync(CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(this.ServiceUrl) || !Uri.TryCreate(this.ServiceUrl, UriKind.Absolute, out var baseUri))
            {
                this.Log(Diagnostics.MessageLevel.Error, "The ProGet URL is not a valid absolute URL.");
                return false;
            }

            using var client = SDK.CreateHttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUri, "health"));
            if (!string.IsNullOrEmpty(this.APIKey))
                request.Headers.Add("X-ApiKey", this.APIKey);
            else if (!string.IsNullOrEmpty(this.UserName))
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(this.UserName + ":" + this.Password)));

            try
            {
                this.Log(Diagnostics.MessageLevel.Debug, $"Requesting {request.RequestUri}...");
                using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    this.Log(Diagnostics.MessageLevel.Information, "ProGet answered.");
                    return true;
                }

                this.Log(Diagnostics.MessageLevel.Error, $"ProGet answered {(int)response.StatusCode} {response.ReasonPhrase}.");
                return false;
            }
            catch (HttpRequestException ex)
            {
                this.Log(Diagnostics.MessageLevel.Error, "ProGet could not be reached: " + ex.Message);
                return false;
            }
        }
    }
}
