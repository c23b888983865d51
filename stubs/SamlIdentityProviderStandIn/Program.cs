// Stands in for a SAML 2.0 identity provider (single sign-on). It signs with a certificate made at start:
//   GET  /metadata  the provider's metadata: its certificate and its sign-on URL (HTTP-Redirect binding)
//   GET  /sso?SAMLRequest=...&RelayState=...  asks who signs in (user name, display name, e-mail, groups)
//   POST /sso  answers the request with a signed SAML response for what was typed, posted by the browser
//              to the service provider's assertion consumer URL
//   SamlIdentityProviderStandIn --acs http://127.0.0.1:8622/saml-acs-callback [--urls http://127.0.0.1:5056]
// Point the server at it with the settings Saml.SSOEndpoint = http://127.0.0.1:5056/sso and
// Saml.X509Certificates = the certificate of /metadata, and Web.SAMLAuthenticationEnabled = true.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

// Serves an identity provider's metadata, a sign-in form and a signed SAML response from one key
// pair that lasts as long as the process: GET /sso reads the ID from the request in the redirect
// binding and carries it, with RelayState, as hidden fields into the form, and POST /sso puts that
// ID into InResponseTo of a response that the browser then posts on to --acs.
var app = WebApplication.Create(args);
var acs = app.Configuration["acs"] ?? throw new ArgumentException("--acs (the service provider's assertion consumer URL) is required.");
// The key and certificate are made anew at each start, so after a restart /metadata shows a
// different certificate and the Saml.X509Certificates setting must be given it again.
using var key = RSA.Create(2048);
var certificate = new CertificateRequest("CN=SAML identity provider stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
    .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
var issuer = "urn:saml-identity-provider-stand-in";

app.MapGet("/metadata", (HttpContext context) => Results.Text(
    $"""
    <md:EntityDescriptor xmlns:md="urn:oasis:names:tc:SAML:2.0:metadata" xmlns:ds="http://www.w3.org/2000/09/xmldsig#" entityID="{issuer}">
      <md:IDPSSODescriptor protocolSupportEnumeration="urn:oasis:names:tc:SAML:2.0:protocol">
        <md:KeyDescriptor use="signing"><ds:KeyInfo><ds:X509Data><ds:X509Certificate>{Convert.ToBase64String(certificate.RawData)}</ds:X509Certificate></ds:X509Data></ds:KeyInfo></md:KeyDescriptor>
        <md:SingleSignOnService Binding="urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect" Location="{context.Request.Scheme}://{context.Request.Host}/sso" />
      </md:IDPSSODescriptor>
    </md:EntityDescriptor>
    """, "application/xml"));

app.MapGet("/sso", (string samlRequest, string relayState) =>
{
    var requestId = ReadRequestId(samlRequest);
    return Results.Content(
        $"""
        <html><body><form method="post" action="/sso">
        <input type="hidden" name="RequestId" value="{WebUtility.HtmlEncode(requestId)}" />
        <input type="hidden" name="RelayState" value="{WebUtility.HtmlEncode(relayState)}" />
        <p>User name: <input type="text" name="UserName" /></p>
        <p>Display name: <input type="text" name="DisplayName" /></p>
        <p>E-mail: <input type="text" name="Email" /></p>
        <p>Groups (comma-separated): <input type="text" name="Groups" /></p>
        <p><input type="submit" value="Sign In" /></p>
        </form></body></html>
        """, "text/html");
});

app.MapPost("/sso", async (HttpContext context) =>
{
    var form = await context.Request.ReadFormAsync();
    // Unlike a real identity provider, this asks for no password or other proof: any non-blank
    // user name typed into the form signs in.
    if (string.IsNullOrWhiteSpace(form["UserName"]))
        return Results.BadRequest("A user name is required.");

    var response = SignedResponse(form["RequestId"], form["UserName"], form["DisplayName"], form["Email"], ((string)form["Groups"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    return Results.Content(
        $"""
        <html><body onload="document.forms[0].submit()"><form method="post" action="{WebUtility.HtmlEncode(acs)}">
        <input type="hidden" name="SAMLResponse" value="{Convert.ToBase64String(Encoding.UTF8.GetBytes(response))}" />
        <input type="hidden" name="RelayState" value="{WebUtility.HtmlEncode(form["RelayState"])}" />
        <noscript><input type="submit" value="Continue" /></noscript>
        </form></body></html>
        """, "text/html");
});

app.Run();

// the ID of an AuthnRequest given as base-64 DEFLATE (the HTTP-Redirect binding)
static string ReadRequestId(string samlRequest)
{
    using var deflate = new DeflateStream(new MemoryStream(Convert.FromBase64String(samlRequest)), CompressionMode.Decompress);
    var request = new XmlDocument();
    request.Load(deflate);
    return request.DocumentElement.GetAttribute("ID");
}

// a Response with one assertion for the user, signed as a whole (enveloped signature) with the provider's key
string SignedResponse(string requestId, string userName, string displayName, string email, string[] groups)
{
    var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
    var attributes = new StringBuilder();
    void Attribute(string name, params string[] values)
    {
        attributes.Append($"<saml:Attribute Name=\"{WebUtility.HtmlEncode(name)}\">");
        foreach (var v in values.Where(v => !string.IsNullOrEmpty(v)))
            attributes.Append($"<saml:AttributeValue>{WebUtility.HtmlEncode(v)}</saml:AttributeValue>");
        attributes.Append("</saml:Attribute>");
    }
    Attribute("DisplayName", displayName);
    Attribute("Email", email);
    Attribute("Groups", groups);

    var doc = new XmlDocument { PreserveWhitespace = true };
    doc.LoadXml(
        $"<samlp:Response xmlns:samlp=\"urn:oasis:names:tc:SAML:2.0:protocol\" xmlns:saml=\"urn:oasis:names:tc:SAML:2.0:assertion\" ID=\"_{Guid.NewGuid():N}\" InResponseTo=\"{WebUtility.HtmlEncode(requestId)}\" Version=\"2.0\" IssueInstant=\"{now}\" Destination=\"{WebUtility.HtmlEncode(acs)}\">" +
        $"<saml:Issuer>{issuer}</saml:Issuer>" +
        "<samlp:Status><samlp:StatusCode Value=\"urn:oasis:names:tc:SAML:2.0:status:Success\" /></samlp:Status>" +
        $"<saml:Assertion ID=\"_{Guid.NewGuid():N}\" Version=\"2.0\" IssueInstant=\"{now}\"><saml:Issuer>{issuer}</saml:Issuer>" +
        $"<saml:Subject><saml:NameID>{WebUtility.HtmlEncode(userName)}</saml:NameID></saml:Subject>" +
        $"<saml:AttributeStatement>{attributes}</saml:AttributeStatement></saml:Assertion>" +
        "</samlp:Response>");

    var signed = new SignedXml(doc) { SigningKey = key };
    var reference = new Reference("#" + doc.DocumentElement.GetAttribute("ID"));
    reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
    reference.AddTransform(new XmlDsigExcC14NTransform());
    signed.AddReference(reference);
    signed.KeyInfo = new KeyInfo();
    signed.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
    signed.ComputeSignature();
    doc.DocumentElement.InsertAfter(doc.ImportNode(signed.GetXml(), true), doc.DocumentElement.FirstChild);
    return doc.OuterXml;
}
