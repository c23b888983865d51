/*
 * Shows a modal where an administrator picks which SAML setup to open. A warning notes that SAML
 * needs outside configuration and, when unlicensed, that it won't be used at log-in. A pick list
 * links to the provider-specific configuration pages, a generic SAML page, and the toggle page
 * that turns an existing provider back on.
 */
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web.WebApplication.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.External
{
	[CanonicalUrl("/administration/security/select-saml-provider")]
	[ModalPage]
	[PageTitle("Choose SAML Provider")]
	[Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.Admin_ManageSecurity)]
	internal sealed class SelectSamlProviderPage : BuildMasterSimplePage
	{

		public static string BuildUrl() => HttpArgumentProvider.BuildUrl<SelectSamlProviderPage>();

		#region Child Controls

		protected override void CreateChildControls()
		{
			// When SAML is licensed this is an empty string, so the interpolated warning below
			// gains no extra sentence.
			var included = LicensingInformation.IsSamlInclused ? "" : "It's also a BuildMaster Enterprise feature, which means you can still be configure it, but it won't actually be used to authenticate users at log-in. ";
			MainContent.Add(
				InfoBox.Warning($"SAML & Single Sign-on is an advanced feature, and requires additional configuration outside of BuildMaster. {included}Learn more about how to use and configure this feature in our ", PrivobexDocsLink.Saml("SAML & Single Sign-on"), " documentation.")
			);

			// The last item is visible only when SAML is currently disabled and an SSO endpoint is
			// already stored, since the toggle page needs that endpoint to enable SAML.
			var list = new PickList(
				new PickListItem(ConfigureSamlAzureAdAuthenticationPage.BuildUrl(), "Entra ID (Azure AD) SAML Provider", "Configure BuildMaster to use Azure AD Single Sign-On."),
				new PickListItem(ConfigureSamlPingIdAuthenticationPage.BuildUrl(), "PingID SAML Provider", "Configure BuildMaster to use PingID Single Sign-On."),
				new PickListItem(ConfigureSamlAuthenticationPage.BuildUrl(), "Custom/Other SAML Provider", "Enable a custom SAML provider."),
				new PickListItem(ToggleSamlAuthenticationPage.BuildUrl(), "Enable Existing SAML Provider", "Re-enable existing SAML provider.")
				{
					Visible = !BuildMasterConfig.Web.SAMLAuthenticationEnabled && !string.IsNullOrWhiteSpace(BuildMasterConfig.Saml.SSOEndpoint)
				}
			);
			this.MainContent.Add(list, new ActionButtonContainer(new CloseModalButtonLink()));
		}

		#endregion
	}
}
