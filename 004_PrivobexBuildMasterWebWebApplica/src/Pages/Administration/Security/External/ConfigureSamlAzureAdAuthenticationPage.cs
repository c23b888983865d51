/*
 * Builds a two-tab modal page for setting up Entra ID (Azure AD) SAML sign-in. The first tab shows
 * setup instructions that embed this server's reply URL. The second tab is a form that saves the
 * SAML settings. Both tabs are built on every request, and the Step query value only chooses which
 * tab is marked active. GetBaseUrl supplies the reply URL's prefix, either from the configured
 * base URL or from the current request. Saving downloads the federation metadata, writes the SAML
 * settings through A, turns SAML sign-in on, clears the security and configuration caches and then
 * closes the modal.
 */
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System.Security.Cryptography.X509Certificates;
using A = Privobex.BuildMaster.BuildMasterConfig;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.External;

[PageTitle("Configure Entra ID (Azure AD) Authentication")]
[CanonicalUrl("/administration/security/external/configure-saml-azure-ad")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
[ModalPage(Width = 720, Height = 600)]
internal sealed class ConfigureSamlAzureAdAuthenticationPage : BuildMasterSimplePage
{
    /// <summary>
    /// Optional, so when the query string omits it the value stays 0. Then neither tab is passed
    /// true for its active flag.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int Step { get; set; }

    /// <summary>
    /// Builds this page's URL with the step in the query string; BuildUrl(2) is the Next link's
    /// target.
    /// </summary>
    public static string BuildUrl(int step = 1) =>
        HttpArgumentProvider.BuildUrl<ConfigureSamlAzureAdAuthenticationPage>(Arg(nameof(Step), step));

    protected override void CreateChildControls()
    {
        // Both tabs are added as one TabbedContainer, followed by a script block that calls the
        // Init function from the JavaScript resource included by AddSideBySideResources.
        AhControls.Add(this.MainContent,
            new TabbedContainer([
                new TabbedContent(
                    new Tab("Instructions", "#", Step == 1) { ID = "step1_tab" },
                    this.Step1()
                ),
                new TabbedContent(
                    new Tab("Configuration", "#", Step == 2) { ID = "step2_tab" },
                    this.Step2()
                ),
            ]),
            new JavascriptBlock("ConfigureSamlAzureAdAuthenticationPage.Init();")
        );
    }

    private List<ISimpleControl> Step1()
    {
        var rendered = new List<ISimpleControl>();

        // The warning is added ahead of the instructions, but the instructions and buttons are
        // still shown.
        if (!Privobex.BuildMaster.Licensing.LicensingInformation.IsSamlInclused)
            rendered.Add(InfoBox.Warning("SAML & Single Sign-on is a BuildMaster Enterprise feature, which means you can still be configure it, but it won't actually be used to authenticate users at log-in. "));

        var metadataUrl = GetBaseUrl() + "saml-acs-callback";

        // This is a case-insensitive prefix check. When there is no request, the base is "/", so
        // the URL is "/saml-acs-callback" and the SSL warning appears.
        if (!metadataUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            rendered.Add(InfoBox.Warning("Entra ID (Azure AD) Single Sign-on requires BuildMaster to be configured to use SSL connections."));

        AhControls.Add(rendered,
            new Div(
                InfoBox.Info(
                    "BuildMaster supports using Entra ID (Azure AD)'s Single Sign-On provider via Azure's Enterprise Applications for use with logging into BuildMaster's UI."
                ),
                new P("To prepare Azure to work with BuildMaster:"),
                new Ol(
                    new Li("Navigate to ", new B("Enterprise Applications"), " and click ", new I("\"New application\"")),
                    new Li("Click ", new I("\"Create your own application\""),
                        new Ol(
                            new Li("Enter a name (e.g. BuildMaster SAML)"),
                            new Li("Select ", new I("\"Integrate any other application you don't find in the gallery (Non-gallery)\""))
                        )
                    ),
                    new Li("On the overview page, make note of the ", new B("\"Application ID\""), ", you will need this in the next step."),
                    new Li("Click ", new I("\"Users and groups\""), " on the left and add your users to this application in Azure"),
                    new Li("Click ", new I("\"Single sign-on\""), " on the left",
                        new Ol(
                            new Li("Select ", new I("\"SAML\"")),
                            new Li("Click ", new I("\"Edit\""), " in the \"Basic SAML Configuration\" block",
                                new Ol(
                                    new Li("Click ", new I("\"Add Identifier\""), " and enter an identifier (e.g buildmaster-saml)"),
                                    new Li("Click ", new I("\"Add reply URL\""), " and enter \"", new I(metadataUrl), "\""),
                                    new Li("Click ", new I("\"Save\""))
                                )
                            ),
                            new Li("In the \"SAML Signing Certificate\" block, copy the ", new B("\"App Federation Metadata URL\""), ", this will be used in the next step")
                        )
                    )
                ),
                new P(
                    "For more advanced configurations, see our ",
                    PrivobexDocsLink.AzureAdSaml("Entra ID (Azure AD) Single Sign-on"),
                    " documentation."
                )
            ),
            new ActionButtonContainer(
                new ButtonLink(BuildUrl(2), "Next »") { ID = "btnStep1Next" },
                new CloseModalButtonLink()
            ) { Classes = { "fixed" } }
        );

        return rendered;
    }
    /// <summary>
    /// Builds the configuration form; everything it saves happens inside btnOk's postback handler.
    /// </summary>
    private List<ISimpleControl> Step2()
    {
        var rendered = new List<ISimpleControl>();

        var txtIssuer = new AhTextInput { Required = true, Placeholder = "Your Enterprise Application ID" };
        var txtFederationMetadataUrl = new AhTextInput { Required = true, Placeholder = "SAML Metadata URL" };
        var txtDisplayNameAttr = new AhTextInput { Placeholder = "(Optional) Use the default value" };
        var txtEmailAttr = new AhTextInput { Placeholder = "(Optional) Use the default value" };
        var txtGroupAttr = new AhTextInput { Placeholder = "(Optional) Use the default value" };
        var chkMapGroups = new AhCheckboxInput("Map SAML groups to ProGet groups");
        // Hidden until a save fails; the catch block shows it and adds the exception message as a
        // paragraph.
        var ctlError = new InfoBox { BoxType = InfoBoxType.Error, Visible = false };

        var btnOk = new PostBackButtonLink("Save",
            async () =>
            {
                try
                {
                    // The metadata is fetched and parsed before any setting is written, so if this
                    // call throws, the catch block runs and no setting has changed.
                    var metadata = await SAML.ParseXmlMetadataFromUrlAsync(txtFederationMetadataUrl.Value!);

                    A.Saml.SSOEndpoint = metadata.SsoEndpoint;
                    // Each public key is stored as the Base64 text of its certificate's raw bytes.
                    A.Saml.X509Certificates = metadata.PublicKeys
                        .Select(k => Convert.ToBase64String(k.RawData))
                        .ToArray();

                    A.Saml.Issuer = txtIssuer.Value;
                    // An empty or whitespace-only field falls back to the default claim URI, the
                    // same one shown in the field's help text; the email and group attributes
                    // follow the same rule.
                    A.Saml.DisplayNameAttribute = string.IsNullOrWhiteSpace(txtDisplayNameAttr.Value) ? "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/givenname" : txtDisplayNameAttr.Value;
                    A.Saml.EmailAttribute = string.IsNullOrWhiteSpace(txtEmailAttr.Value) ? "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress" : txtEmailAttr.Value;
                    A.Saml.GroupsAttribute = string.IsNullOrWhiteSpace(txtGroupAttr.Value) ? "http://schemas.microsoft.com/ws/2008/06/identity/claims/groups" : txtGroupAttr.Value;
                    A.Saml.MapGroups = chkMapGroups.Checked;

                    // SAML sign-in is turned on only after the endpoint, certificates, issuer and
                    // attributes have been assigned.
                    A.Web.SAMLAuthenticationEnabled = true;

                    // Both caches are cleared after every setting has been written, before the
                    // modal closes.
                    WebSecurity.ClearCache();
                    BuildMasterConfig.InvalidateCache();

                    this.CloseModalWindow(true);
                }
                catch (Exception ex)
                {
                    ctlError.Visible = true;
                    ctlError.Controls.Add(new P("There was an error configuring SAML authentication: " + ex.Message));
                }
            }
        );

        AhControls.Add(rendered,
            ctlError,
            new SlimFormField("Application ID:", txtIssuer) { HelpText = "The Application ID is the SAML Issuer supplied by Entra ID (Azure AD).  This can be found on the Enterprise Application overview page." },
            new SlimFormField("App Federation Metadata URL:", txtFederationMetadataUrl) { HelpText = "The Single Sign-on App Federation Metadata URL specified by the Enterprise Application. This is commonly found on the Single Sign-On page in the SAML Signing Certificate block."},
            new SlimFormField("Display name attribute:", txtDisplayNameAttr) { HelpText = new LiteralHtml("The SAML attribute that represents the BuildMaster display name.<br/><br/>Defaults to: \"http://schemas.xmlsoap.org/ws/2005/05/identity/claims/givenname\"", false) },
            new SlimFormField("Email attribute:", txtEmailAttr) { HelpText = new LiteralHtml("The SAML attribute that represents the user's email address.<br/><br/>Defaults to: \"http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress\"", false) },
            new SlimFormField("Group attribute:", [new Div(txtGroupAttr), new Div(chkMapGroups)]) { HelpText = new LiteralHtml("The SAML attribute that represents the user's groups.<br/><br/>Defaults to: \"http://schemas.microsoft.com/ws/2008/06/identity/claims/groups\"", false) },
            new ActionButtonContainer(
                btnOk,
                new CloseModalButtonLink()
            )
        );

        return rendered;
    }

    /// <summary>
    /// Returns an absolute or root-relative base URL that always ends in a single trailing "/" when
    /// it comes from configuration, or at least one trailing "/" when built from the request.
    /// </summary>
    private static string GetBaseUrl()
    {
        var baseUrl = A.System.BaseUrl;

        // Without a configured base URL, the URL is rebuilt from the current request and its
        // X-Forwarded-Host, X-Forwarded-Port and X-Forwarded-Proto headers.
        if (string.IsNullOrEmpty(baseUrl))
        {
            var request = AhHttpContext.Current?.Request;
            if (request != null)
            {
                var reqUrl = request.Url;
                string host = AH.CoalesceString(request.Headers["X-Forwarded-Host"], reqUrl.Host);
                int? port = AH.ParseInt(request.Headers["X-Forwarded-Port"]);
                string scheme = AH.CoalesceString(request.Headers["X-Forwarded-Proto"], reqUrl.Scheme);

                // If the forwarded port is absent or does not parse, port is null and the
                // request's own port is used.
                var builder = new UriBuilder(scheme, host, port ?? reqUrl.Port);
                if (builder.Uri.IsDefaultPort)
                    builder.Port = -1;

                baseUrl = builder.ToString();
                if (!baseUrl.EndsWith("/"))
                    baseUrl += "/";
            }
            else
            {
                // With no current request there is no host to use, so a root-relative "/" is
                // returned.
                baseUrl = "/";
            }
        }
        else
        {
            baseUrl = baseUrl.TrimEnd('/') + "/";
        }

        return baseUrl;
    }

    /// <summary>
    /// Includes the page's JavaScript resource, which defines the Init function called from
    /// CreateChildControls.
    /// </summary>
    protected override void AddSideBySideResources() => this.IncludeClientResource<JavascriptResource>("pages/administration/security/external/ConfigureSamlAzureAdAuthenticationPage.cs.js");
}
