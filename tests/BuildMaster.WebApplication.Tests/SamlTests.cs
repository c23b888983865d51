/*
 * Tests SAML sign-in end to end: the first test reads a local identity provider's metadata,
 * configures BuildMasterConfig.Saml with its sign-on endpoint and certificate, then walks a
 * browser's round trip by scraping each HTML step with regexes. A signed response creates the user
 * with its display name, while the same response with the user name changed is refused with 403
 * and creates no user. The second test shows that, without the licence check passed, both the
 * sign-in page and the callback redirect to licensing. Both tests switch SAML on and then off in a
 * finally block, since the configuration is shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Xunit;

namespace BuildMaster.WebApplication.Tests
{
    /// <summary>Single sign-on with the identity provider's stand-in, behind the licence check (without a licence no one is signed in by it).</summary>
    [Collection("WebApplication")]
    public sealed class SamlTests(TestHost host)
    {
        [Fact]
        public async Task ASignedResponseOfTheIdentityProviderBringsItsUserAndATamperedOneIsRefused()
        {
            // The identity provider is told to post its answers to this host's /saml-acs-callback.
            using var idp = await StandIn.StartAsync("SamlIdentityProviderStandIn", "--acs", new Uri(host.BaseAddress, "/saml-acs-callback").ToString());
            using var http = new HttpClient();
            var metadata = XDocument.Parse(await http.GetStringAsync(idp.Url + "/metadata"));
            BuildMasterConfig.Saml.SSOEndpoint = metadata.Descendants().First(e => e.Name.LocalName == "SingleSignOnService").Attribute("Location").Value;
            // The single certificate from the metadata is configured as the one the responses are
            // verified with.
            BuildMasterConfig.Saml.X509Certificates = [metadata.Descendants().First(e => e.Name.LocalName == "X509Certificate").Value];
            BuildMasterConfig.Saml.Issuer = host.BaseAddress.ToString();
            BuildMasterConfig.Saml.DisplayNameAttribute = "DisplayName";
            BuildMasterConfig.Web.SAMLAuthenticationEnabled = true;
            try
            {
                using var client = host.CreateBehindLicenceCheckClient();
                // The sign-in page links to the provider's /sso with the request in its query;
                // HTML entities are decoded so the link can be fetched as is.
                var signInUrl = WebUtility.HtmlDecode(Regex.Match(await client.GetStringAsync("/saml-login"), "href=\"(" + Regex.Escape(idp.Url) + "/sso[^\"]*)\"").Groups[1].Value);
                // The provider's form carries a RequestId, which is posted back with the user name
                // and display name to get a signed answer.
                var requestId = Regex.Match(await http.GetStringAsync(signInUrl), "name=\"RequestId\" value=\"([^\"]*)\"").Groups[1].Value;
                var answer = await (await http.PostAsync(idp.Url + "/sso", new FormUrlEncodedContent(new Dictionary<string, string> { ["RequestId"] = requestId, ["RelayState"] = "/", ["UserName"] = "jane", ["DisplayName"] = "Jane Doe" }))).Content.ReadAsStringAsync();
                var samlResponse = WebUtility.HtmlDecode(Regex.Match(answer, "name=\"SAMLResponse\" value=\"([^\"]*)\"").Groups[1].Value);

                // Posted as the provider's answer form would post it from a browser, with
                // RelayState set to the root.
                var accepted = await client.PostAsync("/saml-acs-callback", new FormUrlEncodedContent(new Dictionary<string, string> { ["SAMLResponse"] = samlResponse, ["RelayState"] = "/" }));
                Assert.Equal(HttpStatusCode.OK, accepted.StatusCode);
                Assert.Contains(DB.Users_GetUsers(null), u => u.User_Name == "jane" && u.Display_Name == "Jane Doe");

                // Decodes the response, swaps the user name inside an element for another and
                // encodes it again without signing it anew, so the signature no longer matches the
                // content.
                var tampered = Convert.ToBase64String(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Convert.FromBase64String(samlResponse)).Replace(">jane<", ">mallory<")));
                var refused = await client.PostAsync("/saml-acs-callback", new FormUrlEncodedContent(new Dictionary<string, string> { ["SAMLResponse"] = tampered, ["RelayState"] = "/" }));
                Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
                Assert.DoesNotContain(DB.Users_GetUsers(null), u => u.User_Name == "mallory");
            }
            finally
            {
                BuildMasterConfig.Web.SAMLAuthenticationEnabled = false;
            }
        }

        [Fact]
        public async Task AnAnonymousBrowserReachesTheSignInPageAndTheCallbackWhichStopAtTheLicensingPage()
        {
            BuildMasterConfig.Web.SAMLAuthenticationEnabled = true;
            try
            {
                using var client = host.CreateClient();

                var signIn = await client.GetAsync("/saml-login");
                // The callback redirects to licensing with this response value too, so the licence
                // check comes before the response is used.
                var callback = await client.PostAsync("/saml-acs-callback", new FormUrlEncodedContent(new Dictionary<string, string> { ["SAMLResponse"] = "PHNhbWw+", ["RelayState"] = "/" }));

                Assert.Equal("/administration/licensing", signIn.Headers.Location?.OriginalString);
                Assert.Equal("/administration/licensing", callback.Headers.Location?.OriginalString);
            }
            finally
            {
                BuildMasterConfig.Web.SAMLAuthenticationEnabled = false;
            }
        }
    }
}
