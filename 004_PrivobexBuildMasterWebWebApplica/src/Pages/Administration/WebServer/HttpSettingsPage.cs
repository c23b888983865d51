/*
 * Renders the administration page that summarizes the web server's HTTP/HTTPS bindings, request
 * logging and configured certificate. CreateChildControls reads SharedConfig, splits the bindings
 * by scheme and checks the certificate with CertificateInvalid. It then passes those results to
 * the cell builders that fill the bindings table. In high-availability or load-balancing mode that
 * table is hidden, and GetBindingsContent shows a warning instead. The HaLbEnabled and IsLinux
 * query arguments, when supplied, replace the detected values, and editing is handed to modal
 * pages. ValidatePrivateKey is a separate helper that tests a key with a round trip.
 */
using System.Security.Cryptography;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.BuildMaster.SharedConfig;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.WebServer;

[CanonicalUrl("/administration/web-server/http-settings")]
[PageTitle("HTTP/S & Certificate Settings")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
internal sealed partial class HttpSettingsPage : BuildMasterSimplePage
{
    [QueryStringArgument(IsOptional = true)]
    public bool? IwsEnabled { get; set; }

    /// <summary>
    /// When supplied, this replaces the flag computed from licensing and service configuration.
    /// When absent it is null, and the computed value is used.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool? HaLbEnabled { get; set; }

    /// <summary>
    /// When supplied, this replaces the detected operating system. That changes whether the Linux
    /// notice appears and whether the bindings "edit" link is shown.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool? IsLinux { get; set; }

    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<HttpSettingsPage>();

    /// <summary>
    /// CreateChildControls shows this box ahead of the invalid-certificate box, never both, because
    /// the two are checked with if/else if.
    /// </summary>
    public static InfoBox GetSelfSignedWarningInfoBox()
    {
        return InfoBox.Warning(
            new H2("BuildMaster is using a Self-signed Certificate"),
            new P(
                "This means that clients (i.e. browsers and command-line tools) will give certificate errors when connecting over HTTPS, unless the certificate is installed on each client computer. ",
                "You should consider switching to an issued certificate. See ",
                PrivobexDocsLink.HttpsOnWindows("HTTPS Support on Windows"),
                " to learn more."
            )
        );
    }

    public static InfoBox GetInvalidCertWarningInfoBox()
    {
        return InfoBox.Warning(
            new H2("BuildMaster's is using an Invalid Certificate"),
            new P("BuildMaster is currently using an invalid certificate; this will lead to errors in most clients (i.e. browsers and command-line tools) that connect over HTTPS. See ", PrivobexDocsLink.HttpsOnWindows("HTTPS Support on Windows"), " to learn more.")
        );
    }

    protected override void CreateChildControls()
    {
        var content = new ContentContainer();
        this.MainContent.Add(
            new SimpleAdministrationBanner(Title),
            content
        );

        // In order for the UI to be clean when the BuildMaster is in HA mode, don't show the HttpBinding and HttpsBinding tables
        bool isLinux = this.IsLinux ?? OperatingSystem.IsLinux();
        // Worked case: an edition that is not Enterprise yields true regardless of HA mode, so the
        // bindings table is hidden and the HA/load-balancing warning is shown.
        bool haLbEnabled = HaLbEnabled
            ?? (!LicensingInformation.IsEnterpriseEdition || BuildMasterConfig.Service.HighAvailabilityMode);

        // Each list keeps the configured order. GetCertificateCell looks only at the first HTTPS
        // entry.
        var httpBindings = SharedConfig.WebServerUrls.Where(u => !u.IsHttps).ToList();
        var httpsBindings = SharedConfig.WebServerUrls.Where(u => u.IsHttps).ToList();

        bool certificateGeneratedByBuildMaster = false;

        Element errors = null;
        // When no certificate is configured, the && skips CertificateInvalid, which reads the
        // configuration's properties directly. In that case errors stays null.
        bool certificateInvalid = SharedConfig.WebServerCertificate != null && CertificateInvalid(out errors);

        if (certificateGeneratedByBuildMaster)
        {
            content.Controls.Add(GetSelfSignedWarningInfoBox());
        }
        else if (certificateInvalid)
        {
            content.Controls.Add(GetInvalidCertWarningInfoBox());
        }

        // A null setting counts as disabled. The same expression decides the box type, the wording
        // and whether the log directory line appears.
        bool requestLogging = SharedConfig.EnableRequestLogging ?? false;

        var bindingsTable = new AhTable(
            new AhTableRow("HTTP Binding", GetHttpBindingsCell(httpBindings)),
            new AhTableRow("HTTPS Binding", GetHttpsBindingsCell(httpsBindings)),
            new AhTableRow("Certificate", GetCertificateCell(httpsBindings, errors, certificateInvalid, certificateGeneratedByBuildMaster))
        );
        bindingsTable.Classes.Add("bindings-table");
        // The table is still built when hidden, so the cell builders run either way.
        bindingsTable.Visible = !haLbEnabled;

        // The left column holds the web server and logging summary. The right column holds the
        // bindings warning and table.
        content.Controls.Add(
            new TwoColumnContainer(
                new TitledContainer(
                    new TitledContainerHeading(
                    "Web Server Configuration",
                    new A(ConfigureWebServerPage.BuildUrl(), "edit").ToModalLink()
                    ),
                    new InfoBox(InfoBoxType.Information, new P("BuildMaster is configured to use the ", new B("Integrated Web Server.")), new P("HTTP/S Bindings can not be through the web UI on Linux.  To configure settings on Linux, see our ", PrivobexDocsLink.LinuxDocker("Linux installation guide"), " for more information.") { Visible = isLinux }),
                    new InfoBox(
                        requestLogging ? InfoBoxType.Warning : InfoBoxType.Information,
                        new P("HTTP request logging is currently ", new B(requestLogging ? "enabled" : "disabled"), "."),
                        new Div("Logs are stored at: ", new I(SharedConfig.GetRequestLoggingDirectory())) { Visible = requestLogging }
                    )
                    ),
                new TitledContainer(
                    new TitledContainerHeading(
                        "HTTP/S Bindings",
                        new A(EditHttpBindingsPage.BuildUrl(), "edit") { Visible = !isLinux }.ToModalLink(true)
                    ),
                    GetBindingsContent(haLbEnabled, httpBindings, httpsBindings),
                    bindingsTable
                    )
            )
        );
    }

    protected override void AddSideBySideResources() => this.IncludeClientResource(new StylesheetResource("/pages/administration/webserver/httpsettingspage.cs.css"));

    /// <summary>
    /// Calls the factory once and disposes the key afterwards. RSA keys are tested by encrypting
    /// and decrypting "Test" with PKCS#1 padding. DSA and ECDsa keys are tested by signing and
    /// verifying SHA-256 data. Any other non-null key passes. Cryptographic exceptions are not
    /// caught here and reach the caller.
    /// </summary>
    internal static bool ValidatePrivateKey(Func<AsymmetricAlgorithm?> getPrivateKeyFunc)
    {
        // A null key is allowed here: using skips disposal, no type test matches, and the final
        // line returns false.
        using (var key = getPrivateKeyFunc())
        {

            if (key is RSA rsa)
            {
                // Decryption needs the private half of the key, so a successful round trip shows
                // the private key matches the public one.
                byte[] encrypted = rsa.Encrypt(PrivobexLib.UTF8Encoding.GetBytes("Test"), RSAEncryptionPadding.Pkcs1);
                byte[] decrypted = rsa.Decrypt(encrypted, RSAEncryptionPadding.Pkcs1);

                return PrivobexLib.UTF8Encoding.GetString(decrypted) == "Test";
            }

            if (key is DSA dsa)
            {
                byte[] data = PrivobexLib.UTF8Encoding.GetBytes("Test");
                // Signing uses the private key and verifying uses the public key, so true means
                // the two halves belong together.
                byte[] signature = dsa.SignData(data, HashAlgorithmName.SHA256);
                bool valid = dsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
                return valid;
            }

            if (key is ECDsa ecDsa)
            {
                byte[] data = PrivobexLib.UTF8Encoding.GetBytes("Test");
                byte[] signature = ecDsa.SignData(data, HashAlgorithmName.SHA256);
                bool valid = ecDsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
                return valid;
            }

            // Key types other than RSA, DSA and ECDsa are accepted without a test.
            return key != null;
        }
    }

    /// <summary>
    /// An empty list gives one cell spanning both columns with a "disabled" note. Otherwise each
    /// binding gets a Div with its URL, marked "(listen on any host name)" when HostName is "*". It
    /// is also marked "→ HTTPS" when HTTPS redirection is configured.
    /// </summary>
    private static object GetHttpBindingsCell(List<WebServerBinding> httpBindings)
    {
        if (httpBindings.Count == 0)
        {
            return new AhTableCell(new InfoBlock("HTTP binding is disabled") { BlockType = InfoBlockType.PlainText, Solid = false }) { ColumnSpan = 2 };
        }


        return new AhTableCell(httpBindings.Select(b => new Div($"{b.Url}", new I(" (listen on any host name)") { Visible = b.HostName == "*" }, new I(" → HTTPS") { Visible = BuildMasterConfig.Web.UseHttpsRedirection })));
    }

    /// <summary>
    /// This has the same layout as the HTTP cell but no redirect marker.
    /// </summary>
    private static object GetHttpsBindingsCell(List<WebServerBinding> httpsBindings)
    {
        if (httpsBindings.Count == 0)
        {
            return new AhTableCell(new InfoBlock("HTTPS binding is disabled") { BlockType = InfoBlockType.PlainText, Solid = false }) { ColumnSpan = 2 }; ;
        }

        return new AhTableCell(httpsBindings.Select(b => new Div($"{b.Url}", new I(" (listen on any host name)") { Visible = b.HostName == "*" })));
    }

    /// <summary>
    /// Cases are checked in this order. With no HTTPS binding, the cell shows "disabled". If the
    /// first binding's host name is not "*", it shows "managed on the server". Otherwise it
    /// describes the certificate by CertFile, then Thumbprint, then Subject, taking the first that
    /// is not blank. If none is set, it shows an error block.
    /// </summary>
    private static object GetCertificateCell(List<WebServerBinding> httpsBindings, Element errors, bool certificateInvalid, bool certificateGeneratedByBuildMaster)
    {
        var binding = httpsBindings.FirstOrDefault();

        if (binding == null)
        {
            return new InfoBlock("HTTPS binding is disabled", new Span()) { BlockType = InfoBlockType.PlainText, Solid = false };
        }

        bool manageInApp = binding?.HostName == "*";
        if (!manageInApp)
        {
            return new InfoBlock("Host name based bindings are managed directly on the server.") { BlockType = InfoBlockType.PlainText, Solid = false };
        }

        // Only the file name is shown, not its directory.
        if (!string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate?.CertFile))
        {
            // The errors Div and its jQuery UI dialog script are rendered only when errors is
            // non-null. Because autoOpen is false, the dialog appears only through the onclick
            // handler below.
            var block = new InfoBlock(
                new FileInfo(SharedConfig.WebServerCertificate.CertFile).Name,
                new Div(errors) { ID = "certificate-reason", Visible = errors != null },
                new JavascriptBlock("$(document).ready(function(){$('#certificate-reason').dialog({autoOpen: false, dialogClass: 'help-modal', modal: true, title: 'Certificate Errors'});});") { Visible = errors != null })
            {
                // Worked case: a valid file certificate with a password and no key file gets type
                // Success and the title "Password protected. ".
                BlockType = certificateInvalid ? InfoBlockType.Error : InfoBlockType.Success,
                Title = (certificateInvalid ? "Certificate is not a valid certificate, click for more information. " : string.Empty) + GetCertFileTooltipText(),
                Solid = false
            };
            // When the certificate is invalid, clicking the block opens the error dialog.
            // Otherwise the click handler just returns false.
            block.Attributes.Add("onclick", certificateInvalid ? "$('#certificate-reason').dialog('open');" : "return false;");
            block.Classes.Add(certificateInvalid ? "invalid-certificate" : string.Empty);
            return block;
        }
        else if (!string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate?.Thumbprint))
        {

            // The block reads as Location/Store/(Thumbprint: value) from the stored configuration.
            var block = new InfoBlock(
                $"{SharedConfig.WebServerCertificate.Location}/{SharedConfig.WebServerCertificate.Store}/(Thumbprint: {SharedConfig.WebServerCertificate.Thumbprint})",
                new Div(errors) { ID = "certificate-reason", Visible = errors != null },
                new JavascriptBlock("$(document).ready(function(){$('#certificate-reason').dialog({autoOpen: false, dialogClass: 'help-modal', modal: true, title: 'Certificate Errors'});});") { Visible = errors != null }
            )
            {
                // For store certificates the title comes from the two flags only, not from
                // GetCertFileTooltipText.
                BlockType = certificateGeneratedByBuildMaster || certificateInvalid ? InfoBlockType.Error : InfoBlockType.Success,
                Title = certificateGeneratedByBuildMaster ? "Configured to use a self-signed certificate generated by BuildMaster" : (certificateInvalid ? "Certificate is not a valid certificate, click for more information." : null as string),
                Solid = false
            };
            block.Attributes.Add("onclick", certificateInvalid ? "$('#certificate-reason').dialog('open');" : "return false;");
            block.Classes.Add(certificateInvalid ? "invalid-certificate" : string.Empty);
            return block;
        }
        else if (!string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate?.Subject))
        {
            // The block reads as Location/Store/Subject, using the same flag logic as the
            // thumbprint case.
            var block = new InfoBlock(
                $"{SharedConfig.WebServerCertificate.Location}/{SharedConfig.WebServerCertificate.Store}/{SharedConfig.WebServerCertificate.Subject}",
                new Div(errors) { ID = "certificate-reason", Visible = errors != null },
                new JavascriptBlock("$(document).ready(function(){$('#certificate-reason').dialog({autoOpen: false, dialogClass: 'help-modal', modal: true, title: 'Certificate Errors'});});") { Visible = errors != null }
            )
            {
                BlockType = certificateGeneratedByBuildMaster || certificateInvalid ? InfoBlockType.Error : InfoBlockType.Success,
                Title = certificateGeneratedByBuildMaster ? "Configured to use a self-signed certificate generated by BuildMaster" : (certificateInvalid ? "Certificate is not a valid certificate, click for more information." : null as string),
                Solid = false
            };
            block.Attributes.Add("onclick", certificateInvalid ? "$('#certificate-reason').dialog('open');" : "return false;");
            block.Classes.Add(certificateInvalid ? "invalid-certificate" : string.Empty);
            return block;
        }
        else
        {
            return InfoBlock.Error("No certificate configured");
        }
    }

    /// <summary>
    /// In HA/LB mode the warning names "High Availability" when the service's HA mode is on and
    /// "Load Balancing" otherwise. This includes a non-Enterprise edition with HA off. If not in
    /// that mode, having more than one binding of either scheme gives the "multiple" warning.
    /// Otherwise the Div is empty.
    /// </summary>
    private static Div GetBindingsContent(bool haLbEnabled, List<WebServerBinding> httpBindings, List<WebServerBinding> httpsBindings)
    {
        var div = new Div();
        if (haLbEnabled)
        {
            div.Controls.Add(
                InfoBox.Warning(
                    new P("BuildMaster is currently configured for " + (BuildMasterConfig.Service.HighAvailabilityMode ? "High Availability" : "Load Balancing") + "."),
                    new P("HTTP/S bindings and certificates can be managed on each node individually. See ", PrivobexDocsLink.HttpsOnWindows("HTTPS Support on Windows"), " to learn more.")
                )
            );
        }
        else if (httpsBindings.Count > 1 || httpBindings.Count > 1)
        {
            div.Controls.Add(
                InfoBox.Warning(
                    new P("BuildMaster is currently configured for multiple HTTPS bindings."),
                    new P("HTTP/S bindings and certificates can be managed directly on the server.  See ", PrivobexDocsLink.HttpsOnWindows("HTTPS Support on Windows"), " to learn more.")
                )
            );
        }

        return div;
    }

    /// <summary>
    /// Worked case: CertFile set, Password set and KeyFile "keys/site.key" give "Password
    /// protected. Private keys are stored in site.key. ". A store certificate identified by Subject
    /// adds text only when AllowInvalid is set. Any other configuration gives an empty string.
    /// </summary>
    internal static string GetCertFileTooltipText()
    {
        var info = string.Empty;
        if (!string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate?.CertFile))
        {
            if (!string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate.Password))
            {
                info += "Password protected. ";
            }

            if (!string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate.KeyFile))
            {
                info += $"Private keys are stored in {new FileInfo(SharedConfig.WebServerCertificate.KeyFile).Name}. ";
            }
        }
        else if (!string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate?.Subject) && SharedConfig.WebServerCertificate.AllowInvalid)
        {
            info += "Invalid Certificates are Allowed";
        }

        return info;
    }

    /// <summary>
    /// Loads the configured certificate as the web server does and tells whether it cannot serve HTTPS: missing, without
    /// its private key, out of its dates, or (unless invalid ones are allowed) untrusted; <paramref name="errors"/> says why.
    /// </summary>
    private static bool CertificateInvalid(out Element errors)
    {
        // The caller only reaches this method when the configuration is non-null, so its
        // properties are read without null checks.
        var config = SharedConfig.WebServerCertificate;
        string problem;
        try
        {
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificate;
            // Subject is tried before CertFile here, while GetCertificateCell checks CertFile
            // first. A configuration with both is therefore shown as a file but validated from the
            // store.
            if (!string.IsNullOrWhiteSpace(config.Subject))
            {
                // A blank Store falls back to "My". With validOnly false, the search also returns
                // expired or untrusted certificates, and the first match is then judged by the
                // checks below.
                using var store = new System.Security.Cryptography.X509Certificates.X509Store(AH.NullIf(config.Store, string.Empty) ?? "My", config.Location);
                store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
                certificate = store.Certificates.Find(System.Security.Cryptography.X509Certificates.X509FindType.FindBySubjectName, config.Subject, false).FirstOrDefault();
            }
            else if (!string.IsNullOrWhiteSpace(config.CertFile))
            {
                // With no KeyFile, the certificate file is loaded as PKCS#12 using the password.
                // With a KeyFile, it is read as a PEM certificate plus a separate PEM key.
                certificate = string.IsNullOrWhiteSpace(config.KeyFile)
                    ? System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12FromFile(config.CertFile, config.Password)
                    : System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPemFile(config.CertFile, config.KeyFile);
            }
            else
            {
                certificate = null;
            }

            // The first failing check sets the message. For example, an expired and untrusted
            // certificate reports its validity dates, not the trust failure.
            if (certificate == null)
                problem = "The configured certificate was not found.";
            else if (!certificate.HasPrivateKey)
                problem = "The certificate has no private key.";
            else if (certificate.NotAfter < DateTime.Now || certificate.NotBefore > DateTime.Now)
                problem = $"The certificate is valid only from {certificate.NotBefore} to {certificate.NotAfter}.";
            else if (!config.AllowInvalid && !certificate.Verify())
                problem = "The certificate is not trusted by this machine.";
            else
                problem = null;
        }
        catch (Exception ex)
        {
            problem = "The certificate could not be loaded: " + ex.Message;
        }

        // errors is null exactly when the method returns false.
        errors = problem == null ? null : new P(problem);
        return problem != null;
    }
}
