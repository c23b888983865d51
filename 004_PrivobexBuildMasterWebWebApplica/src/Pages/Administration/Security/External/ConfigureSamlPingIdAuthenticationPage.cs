/*
 * Renders a two-tab modal for setting up SAML sign-in with PingID. The first tab shows setup
 * instructions, including the ACS callback URL to enter at the provider. The second tab holds the
 * configuration form. On Save, the IDP metadata URL is fetched and parsed, and its SSO endpoint
 * and certificates are stored together with the form values. SAML is then switched on, the
 * security and configuration caches are cleared, and the modal closes. The ACS URL comes from the
 * configured base URL, or, when that is empty, from the current request and any X-Forwarded
 * headers.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Layout = Privobex.Web.Controls.Layout;
using System;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.External
{
	[CanonicalUrl("/administration/security/external/configure-saml-ping-id")]
	[ModalPage (Width = 720, Height = 600)]
	[PageTitle("Configure PingID Authentication")]
	[Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.Admin_ManageSecurity)]

	internal sealed class ConfigureSamlPingIdAuthenticationPage : BuildMasterSimplePage
	{
		/// <summary>
		/// Only the values 1 and 2 mark a tab as selected in CreateChildControls.
		/// </summary>
		[QueryStringArgument(IsOptional = true)]
		public int Step { get; set; }

		/// <summary>
		/// The Next button on the instructions tab passes 2 here. Callers that omit the argument
		/// get step 1, the instructions tab.
		/// </summary>
		public static string BuildUrl(int step = 1) => HttpArgumentProvider.BuildUrl<ConfigureSamlPingIdAuthenticationPage>(Arg(nameof(ConfigureSamlPingIdAuthenticationPage.Step), step));

		#region Child Controls

		protected override void CreateChildControls()
		{
			// Both tabs are built on every request, and Step only decides which one is marked
			// active. The Init call runs the client script included by AddSideBySideResources.
			this.MainContent.Add(
				new TabbedContainer(
					new TabbedContent(new Tab("Instructions", "#", Step == 1) { ID = "step1_tab" }, Step1()),
					new TabbedContent(new Tab("Configuration", "#", Step == 2) { ID = "step2_tab" }, Step2())
				),
				new JavascriptBlock("ConfigureSamlPingIdAuthenticationPage.Init();")
			);

		}
		private static List<ISimpleControl> Step1()
		{
			var child = new List<ISimpleControl>();

			#region Step 1 Elements
			// This only adds a warning. The form stays usable, so the configuration can be saved
			// without the license.
			if (!LicensingInformation.IsSamlInclused)
			{
				child.Add(
					InfoBox.Warning("SAML & Single Sign-on is a BuildMaster Enterprise feature, which means you can still be configure it, but it won't actually be used to authenticate users at log-in. ")
				);
			}

			// GetBaseUrl always ends with "/", so no separator is added here. With the relative
			// fallback "/", this becomes "/saml-acs-callback".
			var acs_url = GetBaseUrl() + "saml-acs-callback";

			// The comparison ignores case. A relative URL from the fallback path also fails this
			// test, so the SSL warning appears whenever no absolute https base can be found.
			if (!acs_url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
			{

				child.Add(
					InfoBox.Warning("PingID Single Sign-on requires BuildMaster to be configured to use SSL connections.")
				);
			}

			// The Next button loads this page again with Step=2, which switches the active tab on
			// the server rather than in the browser.
			child.Add(
				new Div(
					InfoBox.Info("BuildMaster supports using PingID's SAML provider to log into BuildMaster's UI."),
					new P("To prepare PingID to work with BuildMaster:"),
					new Ol(
						new Li("In the PingOne Console, navigate to the ", new I("Connections"), " tab"),
						new Li("Click on ", new I("\"+ Application\""),
							new Ol(
								new Li("Choose ", new I("\"Web App\"")),
								new Li("Choose Connection Type ", new I("\"SAML\"")),
								new Li("Enter ", new I("\"BuildMaster\""), " for the name"),
								new Li("Add an ACS URL of \"", new I(acs_url), "\""),
								new Li("Specify an ", new B("Entity ID"), ", this will be used in the BuildMaster configuration")
							)
						),
						new Li("Verify the ", new I(new B("application is enabled")), ", they are disabled by default"),
						new Li("Navigate to the ", new I("Configuration"), " sub tab and copy the ", new B("IDP Metadata URL"), ", you will need this in the BuildMaster configuration")
					),
					new P("For more advanced configurations, see our ", PrivobexDocsLink.PingIdSaml("PingID Single Sign-on"), " documentation.")
				),
				new ActionButtonContainer(new ButtonLink(BuildUrl(2), "Next »") { ID = "btnStep1Next" }, new CloseModalButtonLink()) { }.WithClass("fixed")
			);
			#endregion

			return child;
		}
		/// <summary>
		/// Not static because the save handler calls this.CloseModalWindow.
		/// </summary>
		private List<ISimpleControl> Step2()
		{
			var child = new List<ISimpleControl>();

			// setup configuration controls
			var txtIssuer = new AhTextInput() { Required = true, Placeholder = "PingID's ENTITY ID" };
			// Only this URL and the Entity ID are required. The SSO endpoint and signing
			// certificates are read from the metadata it points to.
			var txtFederationMetadataUrl = new AhTextInput() { Required = true, Placeholder = "IDP Metadata URL" };
			var txtDisplayNameAttr = new AhTextInput() { Placeholder = "(Optional) Use the default value" };
			var txtEmailAttr = new AhTextInput() { Placeholder = "(Optional) Use the default value" };
			var txtGroupAttr = new AhTextInput() { Placeholder = "(Optional) Use the default value" };
			var chkMapGroups = new AhCheckboxInput("Map SAML groups to ProGet groups");

			var ctlError = new InfoBox() { BoxType = InfoBoxType.Error, Visible = false };

			// The metadata is awaited before any setting is written. A fetch or parse failure
			// therefore throws into the catch block before BuildMasterConfig.Saml is touched.
			var buttonControl = new PostBackButtonLink("Save", async () =>
			{
				try
				{
					SamlMetadata metadata;
					var operation = SAML.ParseXmlMetadataFromUrlAsync(txtFederationMetadataUrl.Value);
					metadata = await operation;
					BuildMasterConfig.Saml.SSOEndpoint = metadata.SsoEndpoint;
					// Each public key certificate is stored as the Base64 text of its raw bytes,
					// one array entry per key in the metadata.
					BuildMasterConfig.Saml.X509Certificates = metadata.PublicKeys.Select(k => Convert.ToBase64String(k.RawData)).ToArray();
					BuildMasterConfig.Saml.Issuer = txtIssuer.Value;
					// A blank or whitespace-only field falls back to a default. For example, an
					// empty display name field stores "Formatted", matching the defaults named in
					// each field's help text.
					BuildMasterConfig.Saml.DisplayNameAttribute = string.IsNullOrWhiteSpace(txtDisplayNameAttr.Value) ? "Formatted" : txtDisplayNameAttr.Value;
					BuildMasterConfig.Saml.EmailAttribute = string.IsNullOrWhiteSpace(txtEmailAttr.Value) ? "Email Address" : txtEmailAttr.Value;
					BuildMasterConfig.Saml.GroupsAttribute = string.IsNullOrWhiteSpace(txtGroupAttr.Value) ? "Groups" : txtGroupAttr.Value;
					BuildMasterConfig.Saml.MapGroups = chkMapGroups.Checked;
					// SAML is enabled only after all the SAML values above are assigned.
					BuildMasterConfig.Web.SAMLAuthenticationEnabled = true;
					// Both caches are cleared so that later requests read the new settings. The
					// modal is then closed with true.
					WebSecurity.ClearCache();
					BuildMasterConfig.InvalidateCache();
					this.CloseModalWindow(true);
				}
				catch (Exception ex)
				{
					// The modal stays open and the exception message appears in the error box
					// above the form.
					ctlError.Visible = true;
					ctlError.Controls.Add(new P("There was an error configuring SAML authentication: " + ex.Message));
				}
			});

			child.AddRange(
				ctlError,
				new SlimFormField("Entity ID:", txtIssuer) { HelpText = "The Entity ID you supplied when configuring your application/connection." },
				new SlimFormField("IDP Metadata URL:", txtFederationMetadataUrl) { HelpText = new LiteralHtml("The IDP Metadata URL for your applicaiton.  This can be found on your <i>Configuration</i> sub-tab in your PingID application.  <br/><br/>It is typically:<br/>\"<code>https://auth.pingone.com/{environment-id}/saml20/metadata/{application-id}</code>\" <br/> where environment-id is found on the <i>Settings</i> tab and application-id is found on your <i>Connections</i> tab.", false) },
				new SlimFormField("Display name attribute:", txtDisplayNameAttr) { HelpText = new LiteralHtml("The SAML attribute that represents the BuildMaster display name.<br/><br/>Defaults to: \"Formatted\"", false) },
				new SlimFormField("Email attribute:", txtEmailAttr) { HelpText = new LiteralHtml("The SAML attribute that represents the user's email address.<br/><br/>Defaults to: \"Email Address\"", false) },
				new SlimFormField("Group attribute:", new Div(txtGroupAttr), new Div(chkMapGroups)) { HelpText = new LiteralHtml("The SAML attribute that represents the user's groups.<br/><br/>Defaults to: \"Groups\"", false) },
				new ActionButtonContainer(buttonControl, new CloseModalButtonLink())
			);

			return child;
		}	
		/// <summary>
		/// Precedence: a configured BaseUrl wins; otherwise the URL is built from the current
		/// request; with no request, "/" is returned.
		/// </summary>
		private static string GetBaseUrl()
		{
			var url = BuildMasterConfig.System.BaseUrl;
			if (string.IsNullOrEmpty(url))
			{
				string forwardedHost = null;
				int? forwardedPort = null;
				string forwardedProto = null;
				var request = AhHttpContext.Current?.Request;
				if (request != null)
				{
					var currentRequestUrl = request.Url;

					// These headers are set by a reverse proxy. The port falls back to the
					// request's own port when forwardedPort is null.
					forwardedHost = request.Headers["X-Forwarded-Host"];
					forwardedPort = AH.ParseInt(request.Headers["X-Forwarded-Port"]);
					forwardedProto = request.Headers["X-Forwarded-Proto"];

					var serverHost = AH.CoalesceString(forwardedHost, currentRequestUrl.Host);
					var serverProto = AH.CoalesceString(forwardedProto, currentRequestUrl.Scheme);
					// Example: a request to port 8080 carrying X-Forwarded-Proto "https" and
					// X-Forwarded-Port "443" builds an https URI on port 443.
					var builder = new UriBuilder(serverProto, serverHost, forwardedPort ?? currentRequestUrl.Port);
					// A default port for the scheme, such as 443 for https, is dropped so that
					// ToString prints no ":443".
					if (builder.Uri.IsDefaultPort) builder.Port = -1;
					url = builder.ToString();
					if (!url.EndsWith("/")) url += "/";
				}
				else
				{

					// No request context exists here, so only a relative root can be returned.
					url = "/";
				}
			}
			else
			{
				// Any number of trailing slashes collapses to one: "x//" becomes "x/".
				url = url.TrimEnd('/') + "/";
			}

			return url;
		}

		#endregion

		/// <summary>
		/// Loads the client script for this page, which the Init call in CreateChildControls
		/// expects.
		/// </summary>
		protected override void AddSideBySideResources()
		{
			this.IncludeClientResource(new JavascriptResource("/pages/administration/security/external/configuresamlpingidauthenticationpage.cs.js"));
		}
	}
}
