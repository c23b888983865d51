/*
 * Lets an administrator choose how the integrated web server gets its certificate: none, a Windows
 * certificate store entry, a certificate file, or a newly generated self-signed certificate.
 * CreateChildControls builds a form prefilled from SharedConfig.WebServerCertificate, and Hideable
 * sections show only the fields for the selected option. Subject choices are read on demand from
 * GetCertificatesForStore and cached per location and store in the certificates dictionary. Save
 * replaces the stored certificate configuration through SharedConfig.UpdateConfigFile, reloads
 * SharedConfig, and redirects to the bindings page. The self-signed path first calls
 * GenerateSelfSignedCertificate, which uses GetFQDN for the certificate's DNS name.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Configuration;
using Privobex.Diagnostics;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.WebServer;

[ModalPage]
[CanonicalUrl("/administration/web-server/change-certificate")]
[PageTitle("Update SSL Certificate")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
internal sealed partial class ChangeCertificatePage : BuildMasterSimplePage
{
    /// <summary>
    /// Subject lists keyed by "Location:Store", for example "LocalMachine:My". Each key is filled
    /// once for this page instance, so later changes to that store are not seen by the same
    /// instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<string>> certificates = new();
    private readonly ConcurrentDictionary<string, List<string>> stores = new();

    public ChangeCertificatePage()
    {
    }

    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ChangeCertificatePage>();
    protected override void CreateChildControls()
    {
        // A binding with any host name other than "*" hides the Certificate File option.
        var hasHostnameBinding = HasHostnameBinding();

        var ddlCertificateStorage = new Select(
            new Option("None", ""),
            new Option("Windows Certificate Store", "store"),
            new Option("Certificate File", "file") { Visible = !hasHostnameBinding },
            new Option("Use Self-Signed", "self")
        );

        // Subject is checked before CertFile, so a configuration with both reloads as "store". A
        // saved self-signed setup also reloads as "store", because it is stored as a Subject.
        if (!string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate?.Subject))
            ddlCertificateStorage.SelectedValue = "store";
        else if (!string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate?.CertFile))
            ddlCertificateStorage.SelectedValue = "file";

        // An option is marked selected only when the configured Location matches it. With no
        // configuration, neither option is marked.
        var ddlLocation = new Select(
            new Option(StoreLocation.LocalMachine.ToString(), StoreLocation.LocalMachine.ToString(), SharedConfig.WebServerCertificate?.Location == StoreLocation.LocalMachine),
            new Option(StoreLocation.CurrentUser.ToString(), StoreLocation.CurrentUser.ToString(), SharedConfig.WebServerCertificate?.Location == StoreLocation.CurrentUser)
        )
        {
            IsIdRequired = true
        };

        // Options come from the StoreName enum, and AllowOptionCreation lets a custom store name
        // be typed. A missing or empty configured store falls back to "My".
        var ddlStore = new Select2(Enum.GetValues<StoreName>().Select(v => new Option(v.ToString())))
        {
            AllowOptionCreation = true,
            IsIdRequired = true,
            SelectedValue = AH.NullIf(SharedConfig.WebServerCertificate?.Store, string.Empty) ?? StoreName.My.ToString()
        };

        var ddlSubject = new Select2
        {
            AllowOptionCreation = true,
            GetOptionsAsync = (filter, _) =>
            {
                // Both selects are read on each lookup, so changing Location or Store gives a new
                // key. GetOrAdd enumerates each store only once, and the filter is a
                // case-insensitive substring match on the cached subjects.
                var key = ddlLocation.SelectedValue + ":" + ddlStore.SelectedValue;
                return this.certificates.GetOrAdd(key, GetCertificatesForStore)
                    .Where(subject => string.IsNullOrWhiteSpace(filter) || subject.Contains(filter, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(subject => subject)
                    .Select(subject => new Option(subject))
                    .ToAsyncEnumerable();
            },
            SelectedValue = SharedConfig.WebServerCertificate?.Subject
        };

        var cbxAllowInvalid = new AhCheckboxInput
        {
            Checked = SharedConfig.WebServerCertificate?.AllowInvalid ?? false,
        };

        var txtCertFile = new AhTextInput()
        {
            Value = SharedConfig.WebServerCertificate?.CertFile,
        };

        var txtKeyFile = new AhTextInput()
        {
            Value = SharedConfig.WebServerCertificate?.KeyFile,
        };

        // The stored password is prefilled, so saving the file option without typing keeps it. The
        // placeholder only tells whether a password exists.
        var txtPassword = new AhPasswordInput()
        {
            Placeholder = string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate?.Password) ? "Unencrypted Certificate" : "Unchanged",
            PasswordValue = SharedConfig.WebServerCertificate?.Password
        };

        // Hidden until the UnauthorizedAccessException handler in Save turns it on.
        var unauthorizedAccessWarning = new InfoBox(InfoBoxType.Error,
        [
            new H2("Unauthorized Access: Configuration not saved"),
            new P("The Integrated Web Server does not have write access to the BuildMaster.config file.  Please add the modify permission and try again.")
        ])
        {
            Visible = false
        };

        // None of the Save branches sets Thumbprint on the new configuration object, so any Save
        // replaces the thumbprint-based setup this box describes.
        this.MainContent.Add(
            new InfoBox(InfoBoxType.Information, new P("The Integrated Web Server is configured to use a certificate Thumbprint via the BuildMaster.config file.  Selecting a certificate here will overwrite this value."))
            {
                Visible = !string.IsNullOrWhiteSpace(SharedConfig.WebServerCertificate?.Thumbprint)
            },
            unauthorizedAccessWarning,
            new SlimFormField("Certificate option:", ddlCertificateStorage),
            new Hideable(
                new Div(
                    new SlimFormField("Location", ddlLocation),
                    new SlimFormField("Store", ddlStore),
                    new SlimFormField("Subject", ddlSubject),
                    new SlimFormField("Allow Invalid", cbxAllowInvalid)
                )
            ) { Hideable.ShowIf(ddlCertificateStorage, "store") },
            new Hideable(new Div(
                new SlimFormField("Certificate File", txtCertFile),
                new SlimFormField("Key File", txtKeyFile),
                new SlimFormField("Password", txtPassword)
            )) { Hideable.ShowIf(ddlCertificateStorage, "file") },
            new Hideable(new Div(new InfoBox(InfoBoxType.Information,
                new H2("A Self-signed Certificate will cause Errors"),
                new P(new I($"This will create and then use a certificate in the \"{(Environment.UserDomainName != null ? Environment.UserDomainName + "\\" : null)}{Environment.UserName}\" Personal certificate store. ")),
                new P("Clients (i.e. browsers and command-line tools) do not trust self-signed certificates by default and may give errors when connecting to the server. ",
                    "See ",
                    PrivobexDocsLink.HttpsOnWindows("HTTPS Support on Windows"),
                    " to learn more.")
            ))) { Hideable.ShowIf(ddlCertificateStorage, "self") },
            new ActionButtonContainer(
                new PostBackButtonLink("Save", () =>
                {
                    try
                    {
                        // The certificate is created before the configuration points at it. The
                        // values written match the subject, store and location
                        // GenerateSelfSignedCertificate uses, and AllowInvalid is true because the
                        // certificate is self-signed.
                        if (ddlCertificateStorage.SelectedValue == "self")
                        {
                            GenerateSelfSignedCertificate();
                            SharedConfig.UpdateConfigFile((file) =>
                            {
                                file.WebServerCertificate = new PrivobexProductCertificateConfiguration
                                {
                                    AllowInvalid = true,
                                    Subject = "BuildMasterSelfSigned",
                                    Location = StoreLocation.CurrentUser,
                                    Store = StoreName.My.ToString()
                                };
                            });
                        }
                        else if (ddlCertificateStorage.SelectedValue == "store")
                        {
                            SharedConfig.UpdateConfigFile((file) =>
                            {
                                // AllowInvalid is written as the checkbox shows. Enum.Parse
                                // cannot fail on the two Location
                                // options, but a posted value outside them throws an exception
                                // that the catch below does not handle.
                                file.WebServerCertificate = new PrivobexProductCertificateConfiguration
                                {
                                    AllowInvalid = cbxAllowInvalid.Checked,
                                    Subject = ddlSubject.SelectedValue,
                                    Location = Enum.Parse<StoreLocation>(ddlLocation.SelectedValue),
                                    Store = ddlStore.SelectedValue
                                };
                            });
                        }
                        else if (ddlCertificateStorage.SelectedValue == "file")
                        {
                            // Only the file fields are set, so Subject, Location and Store from an
                            // earlier store setup are not kept.
                            SharedConfig.UpdateConfigFile((file) =>
                            {
                                file.WebServerCertificate = new PrivobexProductCertificateConfiguration
                                {
                                    CertFile = txtCertFile.Value,
                                    KeyFile = txtKeyFile.Value,
                                    Password = txtPassword.PasswordValue
                                };
                            });
                        }
                        else
                        {
                            // "None" lands here and removes the certificate configuration
                            // entirely.
                            SharedConfig.UpdateConfigFile((file) =>
                            {
                                file.WebServerCertificate = null;
                            });
                        }

                        // Reloads the shared configuration so the running process sees the new
                        // file before the redirect.
                        SharedConfig.Initialize(true);
                        this.Context.Response.Redirect(EditHttpBindingsPage.BuildUrl());
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // The configuration is also reloaded on failure, so in-memory values match
                        // what the file actually holds. The page then re-renders with the warning
                        // visible instead of redirecting.
                        SharedConfig.Initialize(true);
                        unauthorizedAccessWarning.Visible = true;
                    }
                }
                ),
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Turns a "Location:Store" key into a list of subject names. "CurrentUser:" opens
    /// CurrentUser\My, and "Bogus:Root" opens LocalMachine\Root. A key without exactly one colon
    /// gives an empty list. Because GetOrAdd stores whatever is returned, an empty result caused by
    /// an error is cached too.
    /// </summary>
    private List<string> GetCertificatesForStore(string key)
    {
        var parts = key.Split(':');
        if (parts.Length != 2)
            return [];

        var storeName = AH.NullIf(parts[1], string.Empty) ?? StoreName.My.ToString();
        var location = Enum.TryParse<StoreLocation>(parts[0], out var sl) ? sl : StoreLocation.LocalMachine;

        var subjects = new List<string>();

        try
        {
            using var store = new X509Store(storeName, location);
            // OpenExistingOnly makes a typed store name that does not exist throw. The catch below
            // logs it, and the list stays empty.
            store.Open(OpenFlags.OpenExistingOnly);
            foreach (var cert in store.Certificates)
            {
                // Only certificates that have a private key and are currently inside their
                // validity period are listed.
                if (cert.HasPrivateKey && cert.NotBefore < DateTime.Now && DateTime.Now < cert.NotAfter)
                {
                    // Uses the simple name and falls back to the thumbprint when none is found.
                    var subject = cert.GetNameInfo(X509NameType.SimpleName, false) ?? cert.Thumbprint;
                    subjects.Add(subject);
                }
                // Only the subject strings are kept, so each certificate object is disposed once
                // it has been read.
                cert.Dispose();
            }
        }
        catch (Exception ex)
        {
            Logger.Log(MessageLevel.Error, $"Cannot locate certificates at {key} with error {ex.Message}", category: "HTTP Settings", exception: ex);
        }

        return subjects;
    }
    /// <summary>
    /// Builds the host name qualified with the machine's domain. For host "build01" and domain
    /// "corp.example" it returns "build01.corp.example", and a host already ending in
    /// ".corp.example" is returned unchanged. It returns null when no domain is configured.
    /// </summary>
    private static string? GetFQDN()
    {
        var domainName = IPGlobalProperties.GetIPGlobalProperties()?.DomainName;
        if (string.IsNullOrWhiteSpace(domainName))
            return null;

        var hostname = global::System.Net.Dns.GetHostName();
        domainName = "." + domainName;

        if (!hostname.EndsWith(domainName))
            hostname += domainName;

        return hostname;
    }
    /// <summary>
    /// "*" is the wildcard host. Any binding naming a specific host counts.
    /// </summary>
    private static bool HasHostnameBinding() => SharedConfig.WebServerUrls.Any(b => b.HostName != "*");
    /// <summary>
    /// Makes a certificate for this machine's name, valid for five years, signed by itself, and puts it with its key in
    /// the CurrentUser\My store under the subject BuildMasterSelfSigned.
    /// </summary>
    private static void GenerateSelfSignedCertificate()
    {
        using var rsa = System.Security.Cryptography.RSA.Create(2048);
        var request = new CertificateRequest("CN=BuildMasterSelfSigned", rsa, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        // The DNS name is the qualified name when one exists, otherwise the bare host name;
        // "localhost" is added as a second name.
        names.AddDnsName(GetFQDN() ?? Dns.GetHostName());
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        // Adds a non-critical enhanced key usage extension carrying this single OID.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new System.Security.Cryptography.Oid("1.3.6.1.5.5.7.3.1")], false));
        // The validity starts one day before now, so the certificate already passes
        // GetCertificatesForStore's NotBefore check right after it is created.
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        // Exported and loaded again so that the store keeps the private key.
        using var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
        // Each call adds another certificate, so repeated saves leave several certificates with
        // the same subject in CurrentUser\My.
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
    }
    protected override void AddSideBySideResources()
    {
        // Adds the page's own stylesheet next to its other resources.
        this.IncludeClientResource(
            new StylesheetResource("/pages/administration/webserver/changecertificatepage.cs.css")
        );
    }
}
