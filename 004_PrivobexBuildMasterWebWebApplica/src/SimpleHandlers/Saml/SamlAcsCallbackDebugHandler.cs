/*
 * Writes a plain-text diagnostic report for a SAML response posted by an identity provider,
 * without signing anyone in. ProcessRequestAsync repeats the configuration checks of the real
 * callback, but writes a message and stops instead of throwing. It then prints the decoded XML,
 * the configured claim names, the parsed fields, the signature result and the attribute
 * dictionary. A parse failure ends the report with the error text, while a signature failure is
 * printed in place so later sections still appear.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Privobex.BuildMaster.Diagnostics;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.BuildMaster.Web.WebApplication.Security;
using Privobex.Diagnostics;
using static Privobex.PrivobexLib;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Saml
{
    /// <summary>
    /// Displays the result of parsing the SAML Response from IdP.
    /// </summary>
    [CanonicalUrl("/saml-acs-callback-debug")]
    internal sealed class SamlAcsCallbackDebugHandler : SimpleAsyncHandler
    {
        protected override Task ProcessRequestAsync(AhHttpContext context)
        {
            context.Response.ContentType = "text/plain";

            if (!BuildMasterConfig.Web.SAMLAuthenticationEnabled)
            {
                // Each precondition writes one line and returns a completed task, so the response
                // is a normal text body rather than an error.
                WriteLine("SAML-based authentication is disabled");
                return Task.CompletedTask;
            }

            if (BuildMasterConfig.Saml.X509Certificates.Length == 0)
            {
                WriteLine("SAML X509 certificates not configured, cannot validate the SAML signature");
                return Task.CompletedTask;
            }

            if (!WebSecurity.BuiltInActive)
            {
                WriteLine("Built-In User Directory is not enabled, SAML authentication is not permitted");
                return Task.CompletedTask;
            }

            var samlResponse = context.Request.Form["SAMLResponse"];
            if (string.IsNullOrEmpty(samlResponse))
            {
                WriteLine("SAMLResponse was empty");
                return Task.CompletedTask;
            }

            WriteLine("SAML Response:");
            WriteLine("---------------------------------------------------------------------------------------------------------");
            // Base64 decoding sits outside any try, so an invalid value ends in ProcessErrorAsync
            // rather than in the report.
            string xmlResponse = UTF8Encoding.GetString(Convert.FromBase64String(samlResponse));
            try
            {
                // Well-formed XML is re-indented for reading; anything XDocument cannot parse is
                // written exactly as decoded.
                var xElement = XDocument.Parse(xmlResponse);
                WriteLine(xElement.ToString());
            }
            catch
            {
                WriteLine(xmlResponse);
            }
            WriteLine("");
            WriteLine("");
            WriteLine("SAML Claim Attributes Configuration:");
            WriteLine("---------------------------------------------------------------------------------------------------------");
            WriteLine("Email Claim: " + SamlAttributeConfig.Current.Email);
            WriteLine("Display Name Claim: " + SamlAttributeConfig.Current.DisplayName);
            WriteLine("Groups Claim: " + SamlAttributeConfig.Current.Groups);
            WriteLine("");
            WriteLine("");

            WriteLine("Parsed Response:");
            WriteLine("---------------------------------------------------------------------------------------------------------");
            try
            {
                // Parsing works from the encoded form and the configured claim names,
                // independently of the pretty-printed copy above.
                var response = SAML.ParseEncodedAuthnResponse(samlResponse, SamlAttributeConfig.Current);
                WriteLine("Issuer: " + response.Issuer);
                WriteLine("Request ID: " + response.RequestID);
                WriteLine("Subject Name ID: " + response.SubjectNameID);
                WriteLine("Display Name: " + response.DisplayName);
                WriteLine("Email: " + response.Email);
                // A null or empty Groups array prints "No Groups Found". Otherwise the heading is
                // left blank and each group follows on its own line.
                WriteLine("Groups: " + ((response.Groups?.Length is null or 0 )? "No Groups Found" : string.Empty));
                foreach (var l in response.Groups ?? [])
                { 
                    WriteLine("- " + l);
                }

                // The inner try keeps a signature failure from skipping the display-name warning
                // and the attribute dictionary.
                try
                {
                    ValidateSignature(response.DecodedResponse);
                    WriteLine("Signature: Verified");
                }
                catch (Exception ex)
                {
                    WriteLine("Signature: Verification failed: - " + ex.Message);
                    WriteLine(ex.ToString());
                }


                // Mirrors the warning the real callback logs; that handler then uses SubjectNameID
                // when DisplayName is null.
                if (string.IsNullOrWhiteSpace(response.DisplayName))
                {
                    WriteLine($"The DisplayName is null for user {response.SubjectNameID}. DisplayName is a required value, please ensure that the claim configured on your SAML provider is using a claim that ALWAYS has a value.  Falling back to SubjectNameID for DisplayName.");
                }

                WriteLine("");
                WriteLine("");

                WriteLine("Attribute Dictionary:");
                WriteLine(JsonConvert.SerializeObject(response.Attributes, Newtonsoft.Json.Formatting.Indented));
            }
            catch (Exception ex)
            {
                WriteLine("Parsing failed: " + ex.Message);
                WriteLine(ex.ToString());
            }
            return Task.CompletedTask;

            // Every line ends with CRLF; a null line writes just the line break.
            void WriteLine(string line = null) => context.Response.Write((line ?? string.Empty) + "\r\n");
        }
        /// <summary>
        /// Exceptions escaping ProcessRequestAsync, such as a bad base64 value, are logged at Debug
        /// level under SAML before the base handling.
        /// </summary>
        protected override async Task ProcessErrorAsync(AhHttpContext context, Exception ex)
        {
            Logger.Log(MessageLevel.Debug, ex.Message, "SAML", ex.StackTrace);
            await base.ProcessErrorAsync(context, ex);
        }

        /// <summary>
        /// Same check as the callback handler: any failure surfaces as an HttpException with status
        /// 403, which the caller above catches and prints.
        /// </summary>
        private static void ValidateSignature(string samlResponse)
        {
            try
            {
                // Whitespace must be kept as received, since any change alters the canonical bytes
                // the signature digest was computed over.
                var xml = new XmlDocument { PreserveWhitespace = true };
                xml.LoadXml(samlResponse);

                var signedXml = new SignedXml(xml);
                var nsMgr = new XmlNamespaceManager(xml.NameTable);
                nsMgr.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
                nsMgr.AddNamespace("saml", "urn:oasis:names:tc:SAML:2.0:assertion");

                // Only the first ds:Signature found anywhere in the document is loaded.
                var nodeList = xml.DocumentElement!.SelectSingleNode("//ds:Signature", nsMgr);
                signedXml.LoadXml((XmlElement)nodeList!);

                // This is checked before any certificate is tried, so a valid signature over some
                // other element is not enough.
                if (!SamlAcsCallbackHandler.SignatureCoversClaims(xml, signedXml, nsMgr))
                    throw new HttpException(403, "SAML signature check failed, the signature does not cover the response or its single assertion.");

                // Certificates are tried in configured order, and the first that verifies ends the
                // method. verifySignatureOnly checks the signature alone, without validating the
                // certificate chain.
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
    }
}
