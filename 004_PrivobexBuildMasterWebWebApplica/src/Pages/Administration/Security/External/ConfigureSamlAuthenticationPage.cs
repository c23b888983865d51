/*
 * Shows a modal form for editing the stored SAML settings, filled from BuildMasterConfig.Saml
 * unless StartOver asks for a blank form. Save parses any pasted metadata into an SSO endpoint and
 * base64 certificates, writes the other fields, switches SAML sign-in on, clears the security and
 * config caches, and closes the modal. Any exception during Save is shown in an error box instead.
 * Disable only switches the SAML flag off. GetCertificateInfo turns each stored certificate string
 * into a status line for the existing-certificates list.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.External
{
    /// <summary>
    /// Configures SAML authentication settings.
    /// </summary>
    [PageTitle("Configure SAML Authentication")]
    [ModalPage(Width = 720, Height = 600)]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
    [CanonicalUrl("/administration/security/external/configure-saml-authentication")]
    internal sealed class ConfigureSamlAuthenticationPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Optional query argument; when true, every field starts blank and stored values are
        /// ignored for display and for the Disable button.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool StartOver { get; set; }

        public static string BuildUrl(bool startOver = false)
        {
            // Builds this page's URL with StartOver as its only argument, so callers can open
            // either the edit form or a blank form.
            return HttpArgumentProvider.BuildUrl<ConfigureSamlAuthenticationPage>(SimplePageBase.Arg("StartOver", startOver));
        }

        protected override void CreateChildControls()
        {
            // Without the license the form still works and still saves; only this warning is added
            // above it.
            if (!LicensingInformation.IsSamlInclused)
                MainContent.Add(InfoBox.Warning(["SAML & Single Sign-on is a BuildMaster Enterprise feature, which means you can still be configure it, but it won't actually be used to authenticate users at log-in. "]));

            // Each input shows its stored value, or an empty value when StartOver is set.
            var txtIssuer = new AhTextInput { Required = true, Value = this.StartOver ? string.Empty : BuildMasterConfig.Saml.Issuer, Placeholder = "string from your SAML provider" };
            var txtDisplayNameAttr = new AhTextInput { Placeholder = "DisplayName", Value = this.StartOver ? string.Empty : BuildMasterConfig.Saml.DisplayNameAttribute };
            var txtEmailAttr = new AhTextInput { Placeholder = "Email", Value = this.StartOver ? string.Empty : BuildMasterConfig.Saml.EmailAttribute };
            var txtGroupAttr = new AhTextInput { Placeholder = "Groups", Value = this.StartOver ? string.Empty : BuildMasterConfig.Saml.GroupsAttribute };
            var chkMapGroups = new AhCheckboxInput("Map SAML groups to ProGet groups") { Checked = !this.StartOver && BuildMasterConfig.Saml.MapGroups };
            // Metadata is required only when starting over or when no SSO endpoint is stored.
            // Otherwise it may be left empty, and Save then keeps the existing endpoint and
            // certificates.
            var txtMetadata = new AhTextArea { Required = this.StartOver || string.IsNullOrWhiteSpace(BuildMasterConfig.Saml.SSOEndpoint), Rows = 8, Placeholder = "XML content from your SAML provider" };

            var ctlError = new InfoBox { BoxType = InfoBoxType.Error, Visible = false };
            var lblCertificates = new Div();
            // A null certificate array makes the Length check null, which does not pass > 0, so
            // this falls through to the "no existing certificates" text.
            if (!this.StartOver && BuildMasterConfig.Saml.X509Certificates?.Length > 0)
            {
                // One list item per stored certificate, marked Error or OK, followed by its
                // thumbprint or the parse error message.
                lblCertificates.Controls.Add(new Ul(
                    from c in BuildMasterConfig.Saml.X509Certificates
                    let info = GetCertificateInfo(c)
                    select new Li([
                        new InfoBlock(info.Item1 ? "Error" : "OK") { BlockType = info.Item1 ? InfoBlockType.Error : InfoBlockType.Success },
                        " - ",
                        info.Item2
                    ])));
            }
            else
            {
                lblCertificates.Controls.Add(new I("no existing certificates"));
            }

            var btnOk = new PostBackButtonLink("Save", () =>
            {
                try
                {
                    // Order of precedence: pasted metadata replaces the endpoint and certificates;
                    // failing that, StartOver clears both; otherwise both keep their stored
                    // values.
                    if (!string.IsNullOrEmpty(txtMetadata.Value))
                    {
                        var metadata = SAML.ParseXmlMetadata(txtMetadata.Value);
                        BuildMasterConfig.Saml.SSOEndpoint = metadata.SsoEndpoint;
                        // Certificates are stored as base64 of their raw bytes, the form that
                        // GetCertificateInfo decodes back.
                        BuildMasterConfig.Saml.X509Certificates = [.. metadata.PublicKeys.Select(k => Convert.ToBase64String(k.RawData))];
                    }
                    else if (this.StartOver)
                    {
                        BuildMasterConfig.Saml.SSOEndpoint = null;
                        BuildMasterConfig.Saml.X509Certificates = null;
                    }
                    // These fields are written on every successful save, whichever metadata branch
                    // ran. Parsing runs first, so invalid metadata throws before anything here is
                    // changed.
                    BuildMasterConfig.Saml.Issuer = txtIssuer.Value;
                    BuildMasterConfig.Saml.DisplayNameAttribute = txtDisplayNameAttr.Value;
                    BuildMasterConfig.Saml.EmailAttribute = txtEmailAttr.Value;
                    BuildMasterConfig.Saml.GroupsAttribute = txtGroupAttr.Value;
                    BuildMasterConfig.Saml.MapGroups = chkMapGroups.Checked;
                    // Saving always turns SAML authentication on, even if it was disabled before.
                    BuildMasterConfig.Web.SAMLAuthenticationEnabled = true;
                    // Clearing both caches after all writes lets later requests read the new
                    // settings rather than cached ones.
                    WebSecurity.ClearCache();
                    BuildMasterConfig.InvalidateCache();
                    CloseModalWindow(true);
                }
                catch (Exception ex)
                {
                    // The modal stays open and the error box shows the message. Each failed Save
                    // adds another paragraph to the box.
                    ctlError.Visible = true;
                    ctlError.Controls.Add(new P("There was an error configuring SAML authentication: " + ex.Message));
                }
            });

            var btnDisable = new PostBackButtonLink("Disable", () =>
            {
                BuildMasterConfig.Web.SAMLAuthenticationEnabled = false;
                WebSecurity.ClearCache();
                BuildMasterConfig.InvalidateCache();
                CloseModalWindow(true);
            })
            {
                // Shown only when SAML is currently enabled and the page is not in StartOver mode.
                Visible = !this.StartOver && BuildMasterConfig.Web.SAMLAuthenticationEnabled,
                Color = ButtonColor.Red
            };

            this.MainContent.Add(
                ctlError,
                new SlimFormField("SAML issuer:", txtIssuer)
                {
                    HelpText = "The SAML Issuer is an entity name or ID supplied by the identity provider. In practice, this is commonly referred to as the \"application\", and depending on the provider, may be a name or a GUID."
                },
                new SlimFormField("SAML metadata:", txtMetadata)
                {
                    HelpText = "The SAML metadata file obtained from your identity provider."
                },
                new SlimFormField("Display name attribute:", txtDisplayNameAttr)
                {
                    HelpText = "The SAML attribute that represents the BuildMaster display name."
                },
                new SlimFormField("Email attribute:", txtEmailAttr)
                {
                    HelpText = "The SAML attribute that represents the user's email address."
                },
                new SlimFormField("Groups attribute:", [new Div(txtGroupAttr), new Div(chkMapGroups)])
                {
                    HelpText = "The SAML attribute that represents the user's groups."
                },
                new SlimFormField("Existing certificates:", lblCertificates)
                {
                    Visible = !this.StartOver
                },
                new SlimFormField("SSO Endpoint:", BuildMasterConfig.Saml.SSOEndpoint)
                {
                    Visible = !this.StartOver
                },
                new ActionButtonContainer(new LeftAlignedButtonContainer(btnDisable), btnOk, new CloseModalButtonLink())
            );
        }

        /// <summary>
        /// Returns (isError, text): the thumbprint when the certificate loads, otherwise an
        /// explanation. For example, null or "" gives (true, "Certificate data is empty"), and text
        /// that is not valid base64 throws FormatException, which is caught and reported.
        /// </summary>
        private (bool, string) GetCertificateInfo(string c)
        {
            if (string.IsNullOrEmpty(c))
                return (true, "Certificate data is empty");

            try
            {
                var cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(c));
                return (false, cert.Thumbprint);
            }
            catch (Exception ex)
            {
                return (true, "Error parsing certificate: " + ex.Message);
            }
        }
    }
}
