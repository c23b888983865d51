/*
 * Completes SAML sign-in when an identity provider posts a SAMLResponse form field.
 * ProcessRequestAsync rejects the request with 400 unless SAML, certificates and the built-in user
 * directory are all configured. It then parses the response, verifies its signature against the
 * configured certificates, and registers the user through WebSecurity.EnsureUser. In enterprise
 * edition it sets the auth cookie and redirects to a local RelayState or the overview page;
 * otherwise it renders a page saying the login was not applied. SignatureCoversClaims is shared
 * with the debug handler.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Threading.Tasks;
using System.Xml;
using Privobex.BuildMaster.Diagnostics;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.Security.UserDirectories;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.BuildMaster.Web.WebApplication.Security;
using Privobex.Diagnostics;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Privobex.Web.Security;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Saml
{
    [CanonicalUrl("/saml-acs-callback")]
    [AuthenticationNotRequired]
    internal sealed class SamlAcsCallbackHandler : SimpleAsyncHandler
    {
        protected override Task ProcessRequestAsync(AhHttpContext context)
        {
            if (!BuildMasterConfig.Web.SAMLAuthenticationEnabled)
                throw new HttpException(400, "SAML-based authentication is disabled");

            if (!BuildMasterConfig.Saml.X509Certificates.Any())
                throw new HttpException(400, "SAML X509 certificates not configured, cannot validate the SAML signature");

            if (!WebSecurity.BuiltInActive)
                throw new HttpException(400, "Built-In User Directory is not enabled, SAML authentication is not permitted");

            var samlResponse = context.Request.Form["SAMLResponse"];
            if (string.IsNullOrEmpty(samlResponse))
                throw new HttpException(400, "SAMLResponse was empty");

            // The signature is checked on the decoded XML before any user is created. A response
            // that fails verification throws and never reaches EnsureUser.
            var response = SAML.ParseEncodedAuthnResponse(samlResponse, SamlAttributeConfig.Current);
            ValidateSignature(response.DecodedResponse);
            if (string.IsNullOrWhiteSpace(response.DisplayName))
            {
                Logger.Log(MessageLevel.Error, $"The DisplayName is null for user {response.SubjectNameID}. DisplayName is a required value, please ensure that the claim configured on your SAML provider is using a claim that ALWAYS has a value.  Falling back to SubjectNameID for DisplayName.", "SAML");
            }
            // Only a null DisplayName is replaced by SubjectNameID; a blank but non-null value is
            // logged above and passed on as is.
            var user = new ExternalUserInfo(response.SubjectNameID, response.DisplayName ?? response.SubjectNameID, response.Email, response.Groups);
            WebSecurity.EnsureUser(user);

            // Outside enterprise edition the user record is still ensured above, but no cookie is
            // set.
            if (LicensingInformation.IsEnterpriseEdition)
            {
                AhAuthentication.SetAuthCookie(user.Name, false);
                // A RelayState of exactly "token" is treated as absent, and any value failing
                // IsLocalUrl is dropped. In both cases the redirect falls back to the overview
                // page.
                string tokenUrl = AH.NullIf(context.Request.Form["RelayState"], "token");
                if (!IsLocalUrl(tokenUrl))
                    tokenUrl = null;
                // Cached user context is invalidated after the cookie is set and before
                // redirecting.
                WebUserContext.InvalidateCache();
                context.Response.Redirect(AH.CoalesceString(tokenUrl, BuildMasterOverviewPage.BuildUrl()));
            }
            else
            {
                RenderNonEnterprisePage(context.Response, user);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Errors, including the 400 and 403 HttpExceptions thrown here, are logged at Debug level
        /// under SAML before the base error handling.
        /// </summary>
        protected override async Task ProcessErrorAsync(AhHttpContext context, System.Exception ex)
        {
            Logger.Log(MessageLevel.Debug, ex.Message, "SAML", ex.StackTrace);
            await base.ProcessErrorAsync(context, ex);
        }

        /// <summary>
        /// Throws HttpException 403 when the signature does not cover the claims or no configured
        /// certificate verifies it. Returns normally on the first certificate that does.
        /// </summary>
        private static void ValidateSignature(string samlResponse)
        {
            try
            {
                // Whitespace must be preserved because the signature digest covers the exact
                // canonical text.
                var xml = new XmlDocument { PreserveWhitespace = true };
                xml.LoadXml(samlResponse);

                var signedXml = new SignedXml(xml);
                var nsMgr = new XmlNamespaceManager(xml.NameTable);
                nsMgr.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
                nsMgr.AddNamespace("saml", "urn:oasis:names:tc:SAML:2.0:assertion");

                var nodeList = xml.DocumentElement!.SelectSingleNode("//ds:Signature", nsMgr);
                signedXml.LoadXml((XmlElement)nodeList!);

                if (!SignatureCoversClaims(xml, signedXml, nsMgr))
                    throw new HttpException(403, "SAML signature check failed, the signature does not cover the response or its single assertion.");

                // verifySignatureOnly checks the signature value alone and does not validate the
                // certificate's chain or usage.
                foreach(var certRaw in BuildMasterConfig.Saml.X509Certificates)
                { 
                    var cert = Convert.FromBase64String(certRaw);

                    var certificate = X509CertificateLoader.LoadCertificate(cert);
                    if (signedXml.CheckSignature(certificate, verifySignatureOnly: true))
                    {
                        return; // verified!
                    }
                }

                throw new HttpException(403, "SAML signature check failed, no certificates could verify the signature. Ensure the Saml.X509Certificates configuration value is a valid base-64-encoded certificate (or comma-separated list of certificates).");
            }
            catch (CryptographicException ex)
            { 
                throw new HttpException(403, "SAML signature check failed. Ensure the Saml.X509Certificates configuration value is a valid base-64-encoded certificate (or comma-separated list of certificates). Underlying error was: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Accepts only a document with exactly one saml:Assertion and a signature with exactly one
        /// Reference. An empty Reference URI signs the whole document and passes. Otherwise the URI
        /// must be a "#id" fragment that resolves to either the root element or that single
        /// assertion. For URI "#_r1", GetIdElement looks up "_r1" and returns true if that is the
        /// Response root or the assertion. A second assertion, or a URI like "other.xml", gives
        /// false.
        /// </summary>
        internal static bool SignatureCoversClaims(XmlDocument xml, SignedXml signedXml, XmlNamespaceManager nsMgr)
        {
            var assertions = xml.SelectNodes("//saml:Assertion", nsMgr);
            if (assertions == null || assertions.Count != 1 || signedXml.SignedInfo.References.Count != 1)
                return false;
            var uri = ((Reference)signedXml.SignedInfo.References[0]!).Uri;
            if (uri == string.Empty)
                return true;
            if (string.IsNullOrEmpty(uri) || uri[0] != '#')
                return false;
            var signedElement = signedXml.GetIdElement(xml, uri.Substring(1));
            return signedElement != null && (signedElement == xml.DocumentElement || signedElement == assertions[0]);
        }

        private static bool IsLocalUrl(string url)
        {
            if (string.IsNullOrEmpty(url) || url[0] != '/')
                return false;
            if (url.Length > 1 && (url[1] == '/' || url[1] == '\\'))
                return false;
            foreach (char c in url)
            {
                if (char.IsControl(c))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Writes an HTML page whose onload points the opener window at redirectUrl and then closes
        /// this window.
        /// </summary>
        private static void RenderCloseWindowPage(AhHttpResponse response, string redirectUrl)
        {
            response.ContentType = "text/html";

            var body = new Element(
                "body",
                "Please close this window");
            body.Attributes.Add("onload", "opener.location.href = '" + redirectUrl + "'; self.close();");

            var html =
                new Element(
                    "html",
                    new Element(
                        "head",
                        new Element(
                            "title",
                            "Please close this window")
                        ),
                    body
                );

            response.Output.Write(html.ToString());
        }
        /// <summary>
        /// Writes a static HTML page naming the user, telling them the external login succeeded but
        /// was not applied.
        /// </summary>
        private static void RenderNonEnterprisePage(AhHttpResponse response, ExternalUserInfo user)
        {
            response.ContentType = "text/html";

            Privobex.Web.Controls.Element html = (Privobex.Web.Controls.Element)
                new Element(
                    "html",
                    new Element(
                        "head",
                        new Element(
                            "title",
                            "Authentication was Successful!")
                        ),
                    new Element(
                        "body",
                        "Although external authentication as \"" + user.Name + "\" was successful, because SAML & Single Sign-on is a ProGet Enterprise feature, you will ",
                        "not be logged-in as this user. You can close this window."
                    )
                );

            response.Output.Write(html.ToString());
        }
    }
}
