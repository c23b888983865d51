/*
 * Implements the service-provider side of SAML 2.0 sign-in. CreateBase64AuthnRequest builds an
 * AuthnRequest carrying a caller-chosen ID and the configured issuer, then deflates and
 * base64-encodes it. CreateAuthnRequestUrl turns that text into a redirect to the configured SSO
 * endpoint with a RelayState. ParseEncodedAuthnResponse checks a returned response's status and
 * gathers its NameID and attributes into a SamlAuthnResponse, which maps them through
 * SamlAttributeConfig. The two metadata parsers read identity-provider metadata into a
 * SamlMetadata, and settings come from BuildMasterConfig.Saml at each call.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Linq;
using Privobex.BuildMaster;
using Privobex.Diagnostics;
using Privobex.BuildMaster.Web;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Web.WebApplication.Security
{
    internal static class SAML
    {
        /// <summary>
        /// Elements are matched by these exact namespace URIs; a document using other URIs finds
        /// nothing, and the null-forgiving chains below then throw NullReferenceException rather
        /// than a descriptive error.
        /// </summary>
        private static readonly System.Xml.Linq.XNamespace Samlp = System.Xml.Linq.XNamespace.Get("urn:oasis:names:tc:SAML:2.0:protocol");
        private static readonly System.Xml.Linq.XNamespace Saml = System.Xml.Linq.XNamespace.Get("urn:oasis:names:tc:SAML:2.0:assertion");
        private static readonly System.Xml.Linq.XNamespace Md = System.Xml.Linq.XNamespace.Get("urn:oasis:names:tc:SAML:2.0:metadata");
        private static readonly System.Xml.Linq.XNamespace Ds = System.Xml.Linq.XNamespace.Get("http://www.w3.org/2000/09/xmldsig#");

        public static string CreateBase64AuthnRequest(string requestId)
        {
            var requestDoc = new System.Xml.Linq.XDocument(
                new System.Xml.Linq.XElement(
                    Samlp + "AuthnRequest",
                    new System.Xml.Linq.XAttribute(System.Xml.Linq.XNamespace.Xmlns + "urn", Samlp),
                    new System.Xml.Linq.XAttribute("ID", requestId),
                    new System.Xml.Linq.XAttribute("Version", "2.0"),
                    new System.Xml.Linq.XAttribute("IssueInstant", DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")),
                    new System.Xml.Linq.XElement(
                        Saml + "Issuer",
                        new System.Xml.Linq.XAttribute(System.Xml.Linq.XNamespace.Xmlns + "urn1", Saml),
                        new System.Xml.Linq.XText(BuildMasterConfig.Saml.Issuer)
                    )
                )
            );
            string requestXml = requestDoc.ToString();

            using var ms = new MemoryStream();
            // leaveOpen is true, and the inner using block closes only the DeflateStream, which
            // flushes its last compressed block into ms before ToArray reads it; reading before
            // disposal could return truncated data. The output is raw DEFLATE with no zlib header,
            // the form the HTTP-Redirect binding uses.
            using (var ds = new DeflateStream(ms, CompressionMode.Compress, true))
            {
                byte[] bytes = PrivobexLib.UTF8Encoding.GetBytes(requestXml);
                ds.Write(bytes, 0, bytes.Length);
            }
            return Convert.ToBase64String(ms.ToArray());
        }

        /// <summary>
        /// Converts a Base64 encoded DEFLATE compressed SAML request into a redirectable URL
        /// </summary>
        public static string CreateAuthnRequestUrl(string base64SamlRequest, string returnUrl = "token")
        {
            if (String.IsNullOrEmpty(base64SamlRequest))
                throw new ArgumentNullException("base64SamlRequest");
            if (String.IsNullOrEmpty(BuildMasterConfig.Saml.SSOEndpoint))
                throw new InvalidOperationException("SSOEndpoint is not configured.");

            // Escapes base64 characters that have meaning in a query: + becomes %2B, / becomes %2F
            // and = becomes %3D, so the identity provider decodes the exact bytes.
            string encodedRequest = Uri.EscapeDataString(base64SamlRequest);
            string encodedReturnUrl = Uri.EscapeDataString(returnUrl ?? "token");

            // The endpoint is used as configured and the query is appended after ?, so with the
            // default return value the URL ends in &RelayState=token.
            string url = BuildMasterConfig.Saml.SSOEndpoint + "?SAMLRequest=" + encodedRequest + "&RelayState=" + encodedReturnUrl;
            return url;
        }

        public static SamlAuthnResponse ParseEncodedAuthnResponse(string samlResponseBase64, SamlAttributeConfig config)
        {
            // The response is base64-decoded without inflating, unlike the request; invalid base64
            // throws FormatException.
            var samlAuthnBytes = Convert.FromBase64String(samlResponseBase64);
            string? samlAuthnXML = PrivobexLib.UTF8Encoding.GetString(samlAuthnBytes);

            var doc = System.Xml.Linq.XDocument.Parse(samlAuthnXML);

            // Status and StatusCode must be direct children of the root; the comparison ignores
            // case, and any other value throws with the received code in the message.
            string statusCode = doc.Root!.Element(Samlp + "Status")!.Element(Samlp + "StatusCode")!.Attribute("Value")!.Value;

            if (!string.Equals(statusCode, "urn:oasis:names:tc:SAML:2.0:status:Success", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("SAML response status code did not indicate success, was: " + statusCode);

            // Only an Assertion element directly under the root in the assertion namespace is
            // read; if none is there, the next line throws NullReferenceException.
            var assertion = doc.Root!.Element(Saml + "Assertion")!;

            var nameId = assertion.Element(Saml + "Subject")!.Element(Saml + "NameID")!;
            var attrStmt = assertion.Element(Saml + "AttributeStatement")!;
            // Attribute elements sharing a Name are merged, with values kept in document order:
            // two Groups attributes holding a and b, c give Groups = [a, b, c]. The dictionary
            // looks names up ignoring case.
            var attributes = attrStmt
                .Elements(Saml + "Attribute")
                .GroupBy(a => a.Attribute("Name")!.Value)
                .ToDictionary(a => a.Key, a => a.Elements(Saml + "AttributeValue").Select(v => v.Value).ToArray(), StringComparer.OrdinalIgnoreCase);

            // RequestID receives the ID attribute of the response root element, and Issuer
            // receives the text of the root-level Issuer.
            return new SamlAuthnResponse(samlAuthnXML, doc.Root!.Element(Saml + "Issuer")!.Value, doc.Root!.Attribute("ID")!.Value, nameId.Value, config, attributes);
        }
        public static SamlMetadata ParseXmlMetadata(string metadataXml)
        {
            var doc = System.Xml.Linq.XDocument.Parse(metadataXml);

            // Searches the whole document for the first SingleSignOnService whose Binding is
            // HTTP-Redirect, ignoring case; a SingleSignOnService without a Binding attribute
            // makes the predicate throw.
            string? ssoUrl = doc.Descendants(Md + "SingleSignOnService")
                .FirstOrDefault(e => string.Equals(e.Attribute("Binding")!.Value, "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect", StringComparison.OrdinalIgnoreCase))
                ?.Attribute("Location")!.Value;

            if (string.IsNullOrEmpty(ssoUrl))
                throw new InvalidOperationException("IdP metadata missing SingleSignOnService attribute with HTTP-Redirect binding.");

            // The IDPSSODescriptor must be a direct child of the root; every X509Certificate under
            // it is loaded whatever its key use, and FromBase64String skips whitespace inside the
            // values.
            var certs = doc.Root!.Element(Md + "IDPSSODescriptor")!.Descendants(Ds + "X509Certificate").Select(c => X509CertificateLoader.LoadCertificate(Convert.FromBase64String(c.Value))).ToArray();

            if (!certs.Any())
                throw new InvalidOperationException("No certificates found in IdP metadata.");

            return new SamlMetadata(certs, ssoUrl);
        }

        /// <summary>
        /// Fetches metadata with an HTTP GET that accepts application/xml or text/xml, then applies
        /// the same extraction rules as ParseXmlMetadata.
        /// </summary>
        public static async Task<SamlMetadata> ParseXmlMetadataFromUrlAsync(string federationMetadataUrl)
        {
            var client = Privobex.SDK.CreateHttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Get, federationMetadataUrl);
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/xml"));
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("text/xml"));
            using var response = await client.SendAsync(request).ConfigureAwait(false);
            // A non-success status logs the numeric code at Error and the full body at Debug under
            // the SAML category, then throws.
            if (!response.IsSuccessStatusCode)
            {
                Logger.Log(MessageLevel.Error, "Federation metadata URL returned failure error code: " + ((int)response.StatusCode).ToString(), "SAML");
                var responseContent = await response.Content.ReadAsStringAsync();
                Logger.Log(MessageLevel.Debug, "Federation Metadata Content of response: " + responseContent, "SAML");
                throw new InvalidOperationException("Federation metadata URL returned failure error code: " + ((int)response.StatusCode).ToString());
            }
            var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var streamReader = new StreamReader(stream, PrivobexLib.UTF8Encoding);
            var doc = System.Xml.Linq.XDocument.Load(streamReader);
            string? ssoUrl = doc.Descendants(Md + "SingleSignOnService")
                .FirstOrDefault(e => string.Equals(e.Attribute("Binding")!.Value, "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect", StringComparison.OrdinalIgnoreCase))
                ?.Attribute("Location")!.Value;

            if (string.IsNullOrEmpty(ssoUrl))
                throw new InvalidOperationException("IdP metadata missing SingleSignOnService attribute with HTTP-Redirect binding.");

            var certs = doc.Root!.Element(Md + "IDPSSODescriptor")!.Descendants(Ds + "X509Certificate").Select(c => X509CertificateLoader.LoadCertificate(Convert.FromBase64String(c.Value))).ToArray();

            if (!certs.Any())
                throw new InvalidOperationException("No certificates found in IdP metadata.");

            return new SamlMetadata(certs, ssoUrl);
        }
    }
    /// <summary>
    /// Current builds a new instance from BuildMasterConfig.Saml on each read, so configuration
    /// changes apply from the next read.
    /// </summary>
    internal sealed class SamlAttributeConfig
    {
        public static SamlAttributeConfig Current => new(BuildMasterConfig.Saml.EmailAttribute, BuildMasterConfig.Saml.DisplayNameAttribute, BuildMasterConfig.Saml.GroupsAttribute);

        public SamlAttributeConfig(string email, string displayName, string groups)
        {
            this.Email = AH.CoalesceString(email, "Email");
            this.DisplayName = AH.CoalesceString(displayName, "DisplayName");
            this.Groups = AH.CoalesceString(groups, "Groups");
        }

        public string Email { get; }
        public string DisplayName { get; }
        public string Groups { get; }
    }
    internal sealed class SamlAuthnResponse
    {
        internal SamlAuthnResponse(string decodedResponse, string issuer, string requestId, string nameId, SamlAttributeConfig attributeConfig, IReadOnlyDictionary<string, string[]> attributes)
        {
            this.DecodedResponse = decodedResponse;
            this.Issuer = issuer;
            RequestID = requestId;
            this.SubjectNameID = nameId;
            this.AttributeConfig = attributeConfig;
            this.Attributes = attributes;
        }

        public string DecodedResponse { get; }
        public string Issuer { get; }
        public string RequestID { get; }
        public string SubjectNameID { get; }
        public SamlAttributeConfig AttributeConfig { get; }
        public IReadOnlyDictionary<string, string[]> Attributes { get; }
        /// <summary>
        /// First value of the configured attribute, or null when the response lacks it; with a
        /// dictionary built by ParseEncodedAuthnResponse, the name match ignores case.
        /// </summary>
        public string? DisplayName => this.Attributes.GetValueOrDefault(this.AttributeConfig.DisplayName)?.FirstOrDefault();
        public string? Email => this.Attributes.GetValueOrDefault(this.AttributeConfig.Email)?.FirstOrDefault();
        /// <summary>
        /// With MapGroups false the result is an empty array; otherwise it is every value of the
        /// groups attribute, or null if the response has no such attribute.
        /// </summary>
        public string[] Groups => BuildMasterConfig.Saml.MapGroups == false ? [] : this.Attributes.GetValueOrDefault(this.AttributeConfig.Groups);

    }
    internal sealed class SamlMetadata
    {
        public SamlMetadata(X509Certificate2[] certs, string ssoEndpoint)
        {
            this.PublicKeys = certs;
            this.SsoEndpoint = ssoEndpoint;
        }

        public X509Certificate2[] PublicKeys { get; }
        public string SsoEndpoint { get; }

    }
}
