/*
 * Shows a modal that switches SAML sign-in on or off. It first checks two preconditions, a stored
 * SSO endpoint and an active built-in user directory, and shows only an error when either fails.
 * Otherwise it shows a notice or warning that matches the current state, plus an Enable or Disable
 * button. Posting back inverts the flag, clears the security and configuration caches, and closes
 * the modal.
 */
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Web.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.External;

[CanonicalUrl("/administration/security/toggle-saml-authentication")]
[ModalPage (Height = 250)]
[PageTitle("Enable Integrated Authentication")]
[Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.Admin_ManageSecurity)]
internal sealed class ToggleSamlAuthenticationPage : BuildMasterSimplePage
{

	public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ToggleSamlAuthenticationPage>();

	#region Child Controls
	protected override void CreateChildControls()
	{
		// The endpoint check runs first. When it fails, the admin is sent to the provider
		// selection page, and the user directory check never runs.
		if(string.IsNullOrWhiteSpace(BuildMasterConfig.Saml.SSOEndpoint))
		{
			this.MainContent.Add(
				InfoBox.Error(
					new H2("SAML Configuration Required"),
					new P("Prior to enabling SAML authentication, you must configure a SAML authentication provider."),
					new ActionButtonContainer(new ButtonLink(SelectSamlProviderPage.BuildUrl(), "Select SAML Provider"))
				),
				new ActionButtonContainer(new CloseModalButtonLink())
			);
			return;
		}else if (!WebSecurity.BuiltInActive)
		{
			// SAML is also refused unless the built-in user directory is active.
			this.MainContent.Add(
				InfoBox.Error(
					new H2("Built-In User Directory Required"),
					new P("SAML authentication requires the use of the Built-In User Directory for tracking permissions for a user.")
				),
				new ActionButtonContainer(new CloseModalButtonLink())
			);
			return;
		}
		// The two boxes use opposite conditions, so exactly one of them is shown.
		this.MainContent.Add(
				new InfoBox(
					InfoBoxType.Notice,
					new P("Enabling SAML authentication allows users to login using a third party single sign-on provider.")
				)
				{
					Visible = !BuildMasterConfig.Web.SAMLAuthenticationEnabled
				},
				new InfoBox(
					InfoBoxType.Warning,
					new P("Disabling SAML authentication will prevent users from logging in with a third party single sign-on provider.  User's will then need to login via Username/Password or Integrated windows Authentication.")
				)
				{
					Visible = BuildMasterConfig.Web.SAMLAuthenticationEnabled
				}
			);

		// The label reflects the state at render time. The handler, however, inverts whatever
		// value the flag holds when the postback runs.
		var submit = new PostBackButtonLink(BuildMasterConfig.Web.SAMLAuthenticationEnabled ? "Disable" : "Enable", () =>
		{
			BuildMasterConfig.Web.SAMLAuthenticationEnabled = !BuildMasterConfig.Web.SAMLAuthenticationEnabled;
			// Both caches are cleared so the changed flag takes effect on later requests.
			WebSecurity.ClearCache();
			BuildMasterConfig.InvalidateCache();
			this.CloseModalWindow(true);
		})

		{
			// The button is colored as an error when it will disable SAML, and as primary when it
			// will enable it.
			Color = BuildMasterConfig.Web.SAMLAuthenticationEnabled ? Privobex.Web.Controls.ButtonLinks.ButtonColor.Error : Privobex.Web.Controls.ButtonLinks.ButtonColor.Primary,
			Solid = true
		};
		this.MainContent.Add(new ActionButtonContainer(submit, new CloseModalButtonLink()));

	}
	#endregion
}
