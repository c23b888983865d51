/*
 * Renders the single sign-on login page. On each render it builds a SAML AuthnRequest with a fresh
 * ID and turns it into an identity-provider URL that carries ReturnUrl, then offers a Sign In link
 * to that URL. If building the request or the URL throws, the exception is logged, its message is
 * shown in a warning box, and no sign-in link is offered. When a URL exists, the licensing check
 * only changes the explanatory note; the Sign In button is added either way.
 */
using System;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Security;
using Privobex.Diagnostics;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System.Security.Cryptography.Xml;
using Privobex.BuildMaster.Web.WebApplication.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Pages
{
    [CanonicalUrl("/saml-login")]
    [PageTitle("Single Sign-on Login")]
    [AuthenticationNotRequired]
    internal sealed class SamlLoginPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// The argument is named after the ReturnUrl property, so query-string binding fills
        /// ReturnUrl on the target page.
        /// </summary>
        public static string BuildUrl(string returnUrl = null) => HttpArgumentProvider.BuildUrl<SamlLoginPage>((Arg(nameof(ReturnUrl), returnUrl)));

        /// <summary>
        /// Performs no privilege check, which matches the page's AuthenticationNotRequired
        /// attribute.
        /// </summary>
        public void ValidatePrivileges() { }

        [QueryStringArgument(IsOptional = true)]
        public string ReturnUrl { get; set; }
        protected override void CreateChildControls()
        {
            // samlLoginUrl stays null when anything below throws, and that null selects the
            // warning branch further down.
            string samlLoginUrl = null;
            string errorMessage = null;
            try
            {
                // The GUID makes each request ID unique per render, and the "ID-" prefix keeps the
                // value from starting with a digit, which an XML ID may not do.
                var id = "ID-" + Guid.NewGuid().ToString();
                string samlRequest = SAML.CreateBase64AuthnRequest(id);
                samlLoginUrl = SAML.CreateAuthnRequestUrl(samlRequest, this.ReturnUrl);
            }
            catch (Exception ex)
            {
                // Only the message is kept for display; the full exception goes to the log.
                errorMessage = ex.Message;
                this.LogError(ex);
            }

            var loginForm = new Div(new Div(new Img { Src = "/Resources/Images/Layout/logo.png", Alt = "BuildMaster" }) { Class = "logo" }) { Class = "login-form" };
            // This also catches a URL that came back null or empty without an exception;
            // errorMessage is then null and the text after the colon is blank.
            if (string.IsNullOrEmpty(samlLoginUrl))
            {
                loginForm.Controls.Add(
                    new InfoBox(InfoBoxType.Warning, new P($"There was an error generating a \"AuthnRequest\" URL: {errorMessage}"), new P("This usually happens when the SAML configuration is incorrect. You will be unable to login with SAML until this is resolved, or until an administrator resets the directory configuration. See the ", PrivobexDocsLink.Saml("SAML & Single Sign-on"), " documentation to learn more."))
                );
            }
            else
            {
                if (LicensingInformation.IsSamlInclused)
                {
                    loginForm.Controls.Add(
                        new InfoBox("Authentication for this instance of BuildMaster is handled by a third-party identity provider. Use the Sign In button below to begin the authentication process.")
                    );
                }
                else
                {
                    loginForm.Controls.Add(
                        new InfoBox(InfoBoxType.Important, "Although SAML & Single Sign-on is enabled, this feature requires a BuildMaster Enterprise license. You can try out the ", "process by using the Sign In button below, but when the process completes, you'll still be on this page. ")
                    );
                }

                // The button targets the generated AuthnRequest URL.
                loginForm.Controls.Add(
                    new ActionButtonContainer(new Privobex.Web.Controls.ButtonLinks.PopupButtonLink { InnerText = "Sign In...", Href = samlLoginUrl })
                );
            }


            this.MainContent.Add(
                new ContentContainer(
                    new Div(loginForm).AddClass("log-in-page")
                )
            );
        }

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new Privobex.Web.ClientResources.StylesheetResource("/pages/samlloginpage.cs.css"));
        }
    }
}
