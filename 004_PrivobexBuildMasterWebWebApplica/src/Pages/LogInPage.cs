/*
 * Builds the login page from configuration and license type, offering SAML single sign-on,
 * integrated Windows credentials and username/password, shown as tabs when more than one applies.
 * When SAML is enabled, licensed and the only login method, the page redirects straight to the
 * identity provider instead of rendering. The SAML request URL is created lazily in
 * CreateChildControls and shared by that redirect and the SAML tab, so it is generated at most
 * once per page. The Windows and password buttons post back and set the authentication cookie.
 * They then redirect to ReturnUrl only when it is a local path, and otherwise to the overview
 * page.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Security;
using Privobex.Diagnostics;
using Privobex.Licensing;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages
{
    [LicenseNotRequired]
    [PageTitle("Log In")]
    [CanonicalUrl("/log-in")]
    [AuthenticationNotRequired]
    internal sealed class LogInPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Bound from the optional ReturnUrl query-string argument. It is passed to SAML when the
        /// request URL is built and is checked with isLocalUrl before any redirect.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string? ReturnUrl { get; set; }
        /// <summary>
        /// Assigned at the start of CreateChildControls, so getSaml and the SAML redirect must run
        /// only after that point. The tuple carries either a request URL or the exception message.
        /// </summary>
        private Lazy<(string? AuthnRequestUrl, string? ErrorMessage)> samlUrl = null!;
        /// <summary>
        /// Captured when the page is constructed, and used only to decide whether the domain-login
        /// footnote is shown.
        /// </summary>
        private readonly bool isBuiltin = WebSecurity.UsingOnlyBuiltIn;

        /// <summary>
        /// Uses the current request's path and query as the return target, so a user sent here
        /// comes back to the same page after logging in. With no current context, or with
        /// setReturnUrl false, no query string is added.
        /// </summary>
        public static string BuildUrl(bool setReturnUrl = true)
        {
            return BuildUrl(setReturnUrl ? AhHttpContext.Current?.Request.Url.PathAndQuery : null);
        }

        public static string BuildUrl(string? returnUrl)
        {
            // Escaping keeps the whole return URL as one argument; for example "/builds?id=5"
            // becomes "?ReturnUrl=%2Fbuilds%3Fid%3D5".
            var qs = "";
            if (returnUrl != null)
                qs = "?ReturnUrl=" + Uri.EscapeDataString(returnUrl);

            return HttpArgumentProvider.BuildUrl<LogInPage>() + qs;
        }

        protected override void CreateChildControls()
        {
            // The factory builds a fresh request ID. On failure it logs the exception and returns
            // the message with a null URL, which lets getSaml show an error instead of a Sign In
            // button.
            this.samlUrl = new Lazy<(string? AuthnRequestUrl, string? ErrorMessage)>(() =>
            {
                string? errorMessage = null, authnRequestUrl = null;

                try
                {
                    var id = "ID-" + Guid.NewGuid();
                    string requestData = SAML.CreateBase64AuthnRequest(id);
                    authnRequestUrl = SAML.CreateAuthnRequestUrl(requestData, this.ReturnUrl);
                }
                catch (Exception ex)
                {
                    errorMessage = ex.Message;
                    this.LogError(ex);
                }

                return (authnRequestUrl, errorMessage);
            });

            var samlEnabled = BuildMasterConfig.Web.SAMLAuthenticationEnabled;

            // Hidden until a postback handler fails, and shared by the Windows and
            // username/password handlers.
            var ctlLogInError = new InfoBox(InfoBoxType.Error, new P("Your login attempt was not successful.")) { Visible = false };
            var ctlUserWarning = new SimplePageControl();
            if (samlEnabled)
            {
                // When SAML is enabled but unlicensed, the page still renders, with a warning and
                // a link to the SAML login page instead of a redirect.
                if (!LicensingInformation.IsSamlInclused)
                {
                    ctlUserWarning.Controls.Add(
                        new InfoBox(
                            InfoBoxType.Warning,
                            "Although SAML & Single Sign-on is enabled, this feature requires a BuildMaster Enterprise license. You can still go to the ",
                            new A(SamlLoginPage.BuildUrl(this.ReturnUrl), "SAML Log-in Page"),
                            " but after logging-in externally, you won't actually be logged-in to BuildMaster."
                        )
                    );
                }
                else if (!WUtil.Authentication.IsMultipleLoginMethodsEnabled)
                {
                    // With SAML licensed and no other login method enabled, the browser goes
                    // straight to the identity provider and no further controls are built.
                    Context.Response.Redirect(this.samlUrl.Value.AuthnRequestUrl!);
                    return;
                }
            }
            else
            {
                // Any exception while reading the license is ignored, so the page still renders,
                // just without the LDAP warning.
                try
                {
                    if (LicensingInformation.Current.LicenseKey.LicenseType == BuildMasterLicenseType.Free && !WebSecurity.UsingOnlyBuiltIn)
                    {
                        ctlUserWarning.Controls.Add(
                            new InfoBox(
                                InfoBoxType.Warning,
                                "Although LDAP / Active Directory is enabled, this feature is not available in BuildMaster Free. ",
                                "Use your Built-in Directory Username and Password to log-in."
                            )
                        );
                    }
                }
                catch
                {
                }
            }

            // && binds tighter than ||, so this reads: the username/password setting is on, or
            // neither SAML nor integrated auth is on, or the license is Free. For example, SAML
            // on, integrated off, the setting off and a paid license give false.
            var usernamePasswordEnabled = BuildMasterConfig.Web.UsernamePasswordAuthenticationEnabled || !BuildMasterConfig.Web.SAMLAuthenticationEnabled && !BuildMasterConfig.Web.IntegratedAuthenticationEnabled || LicensingInformation.Current.LicenseKey?.LicenseType == BuildMasterLicenseType.Free;

            // The default-admin warning appears only while the default credentials are still
            // active and the username/password form would be offered.
            bool leagcyAdminEnabled = WebSecurity.DefaultAdminCredentialsEnabled && usernamePasswordEnabled;
            var ctlBuiltinWarning = new SimplePageControl
            {
                Controls =
                {
                    new InfoBox(
                        InfoBoxType.Error,
                        new H2("This BuildMaster instance is not secure.")
                    ),
                    new P("The default administration account created during installation still exists:"),
                    new Ul(
                        new Li("Username: ", new Element("code", "Admin")),
                        new Li("Password: ", new Element("code", "Admin"))
                    ),
                    new P("This message will go away if you change the password, delete the default user, or enable active directory authentication."),
                    new ActionButtonContainer(
                        new ButtonLink
                        {
                            ID = "auto-login",
                            InnerText = "Log In as Admin/Admin",
                            Class = "button red",
                            Href = "#"
                        }
                    )
                },
                Visible = leagcyAdminEnabled
            };

            var ctlLogInForm = new Div(
                ctlLogInError
            )
            { Class = "login-form" };

            // Tabs are added in a fixed order: Single Sign-On, Windows Credentials, then
            // Username/password.
            var authList = new List<TabbedContent>();
            if (samlEnabled && LicensingInformation.IsSamlInclused)
            {
                authList.Add(new TabbedContent("Single Sign-On", getSaml()));
            }

            // Integrated Windows login is never offered under a Free license, which matches the
            // forced username/password case above.
            if (BuildMasterConfig.Web.IntegratedAuthenticationEnabled && LicensingInformation.Current.LicenseKey?.LicenseType != BuildMasterLicenseType.Free)
            {
                authList.Add(new TabbedContent("Windows Credentials", getIntegratedWindows(ctlLogInError)));
            }

            if (usernamePasswordEnabled)
            {
                // The tab object is passed into the form so the login handler can mark it after a
                // postback.
                var tab = new Tab("Username/password", "#", false) { ID = "username_password_tab" };
                authList.Add(new TabbedContent(tab, getUsernamePassword(ctlLogInError, tab)));
            }

            // With a single method, its contents are placed directly, without a tab strip.
            if (authList.Count > 1)
            {
                ctlLogInForm.Controls.Add(new TabbedContainer(authList));
            }
            else
            {
                ctlLogInForm.Controls.Add(authList?[0]?.Contents);
            }

            this.MainContent.Add(
                new ContentContainer(
            new Div(
                new Div(new Img { Src="/Resources/Images/Layout/logo.png", Alt="BuildMaster" }) { Class = "logo" },
                new InfoBlock("The page you are attempting to access requires authentication and you are currently browsing as the anonymous user.") {
                    BlockType = InfoBlockType.Warning,
                    Solid = false,
                    Visible = WebUserContext.IsAnonymous && this.ReturnUrl != null,
                    Style = "text-align: left"
                },
                ctlUserWarning,
                ctlBuiltinWarning,
                ctlLogInForm,
                new P(!this.isBuiltin ? "*Log in with your domain username and password" : string.Empty) { Class = "directory-info" }
            )
            { Class="log-in-page" }
            )
        );
        }

        /// <summary>
        /// Falls back to "Unknown" when the server provided no original logon user, so the Windows
        /// tab always shows a name.
        /// </summary>
        private string getLogonUserName()
        {
            var nameString = Context.Items["ORIGINAL_LOGON_USER"]?.ToString();
            if (string.IsNullOrWhiteSpace(nameString))
                return "Unknown";

            return nameString;
        }

        private static bool isLocalUrl(string url)
        {
            if (url.Length == 0 || url[0] != '/')
                return false;

            return url.Length == 1 || (url[1] != '/' && url[1] != '\\');
        }

        private SimplePageControl getSaml()
        {
            var ctlBasicHttp = new Div();

            // Reading Value here generates the request if the redirect path did not already.
            if (string.IsNullOrEmpty(samlUrl.Value.AuthnRequestUrl))
            {
                ctlBasicHttp.Controls.Add(
                    new InfoBox(
                        InfoBoxType.Error, 
                        new P("There was an error generating a \"AuthnRequest\" URL: " + this.samlUrl.Value.ErrorMessage),
                        new P("This usually happens when the SAML configuration is incorrect. You will be unable to login with SAML until this is resolved, or until an administrator resets the directory configuration. See the ", PrivobexDocsLink.Saml("SAML & Single Sign-on"), " documentation to learn more.")
                    )
                );
            }
            else
            {
                if (LicensingInformation.IsSamlInclused)
                {
                    ctlBasicHttp.Controls.Add(
                        new InfoBox(
                            "Authentication for this instance of BuildMaster is handled by a third-party identity provider. Use the Sign In button below to begin the authentication process."
                        )
                    );
                }
                else
                {
                    ctlBasicHttp.Controls.Add(
                        new InfoBox(
                            InfoBoxType.Warning,
                            "Although SAML & Single Sign-on is enabled, this feature requires a BuildMaster Enterprise license. You can try out the ",
                            "process by using the Sign In button below, but when the process completes, you'll still be on this page. "
                        )
                    );

                }
                // The Sign In link points directly at the generated AuthnRequest URL, so no
                // postback is involved.
                ctlBasicHttp.Controls.Add(
                    new ActionButtonContainer(
                        new ButtonLink
                        {
                            InnerText = "Sign In...",
                            Href = this.samlUrl.Value.AuthnRequestUrl
                        }
                    )
                );
            }

            return new SimplePageControl(ctlBasicHttp);
        }
        /// <summary>
        /// Shows the server-reported logon name with a postback button. The handler parses that
        /// same server value, not anything typed by the user.
        /// </summary>
        private SimplePageControl getIntegratedWindows(InfoBox ctlLogInError)
        {
            var btnWindowsLogIn = new PostBackButtonLink(
                "Log In",
                () =>
                {
                    try
                    {
                        var userName = WebSecurity.TryParseLogonUser(Context.Items["ORIGINAL_LOGON_USER"]?.ToString());
                        if (userName == null)
                        {
                            // The 401 status is set before throwing, so the re-rendered page
                            // carries it along with the message added to ctlLogInError.
                            Context.Response.StatusCode = 401;
                            throw new InvalidOperationException("The username was not found; this typically means BuildMaster is not properly configured with your domain.");
                        }

                        AhAuthentication.SetAuthCookie(userName.Name, false);
                        // An empty ReturnUrl, a ReturnUrl of "/", or one that fails isLocalUrl
                        // falls back to the overview page.
                        if (!string.IsNullOrEmpty(this.ReturnUrl) && this.ReturnUrl != "/" && isLocalUrl(this.ReturnUrl))
                            Context.Response.Redirect(this.ReturnUrl);
                        else
                            Context.Response.Redirect(BuildMasterOverviewPage.BuildUrl());
                    }
                    catch (Exception ex)
                    {
                        ctlLogInError.Visible = true;
                        ctlLogInError.Controls.Add(
                            new P(ex.Message)
                        );

                        // Directory errors with this particular code get an extra hint about the
                        // domain name.
                        if (ex is System.DirectoryServices.DirectoryServicesCOMException dsex && dsex.ErrorCode == -2147016661)
                        {
                            ctlLogInError.Controls.Add(
                                new P("A referral typically means the domain name is incorrect (e.g. user@domain.com instead of user@domain.local).")
                            );
                        }
                    }
                })
            {
                ID = "buildmaster-integrated-login-button"
            };
            return new SimplePageControl
            {
                Controls =
                {
                    new Div(
                        new Element("label", "User name:"),
                        getLogonUserName()
                    ),
                    new ActionButtonContainer(btnWindowsLogIn)
                }
            };
        }
        /// <summary>
        /// Builds the username and password fields and a postback button. An empty field throws
        /// into the catch, so its message is displayed under the error box.
        /// </summary>
        private SimplePageControl getUsernamePassword(InfoBox ctlLogInError, Tab? tab = null)
        {
            var txtUserName = new AhTextInput
            {
                ID = "buildmaster-login-user",
                AllowBrowserAutoComplete = true
            };
            var txtPassword = new AhPasswordInput
            {
                ID = "buildmaster-login-password",
                Placeholder = null,
                AllowBrowserAutoComplete = true
            };
            var btnWindowsLogIn = new PostBackButtonLink(
                "Log In",
                () =>
                {
                    // Adds the current-tab class so the username/password tab is marked when the
                    // page re-renders after a postback.
                    tab?.Classes.Add("current-tab");

                    try
                    {
                        if (string.IsNullOrEmpty(txtUserName.Value) || string.IsNullOrEmpty(txtPassword.PasswordValue))
                        {
                            throw new InvalidOperationException("Username and Password are required.");
                        }

                        // A null user means the credentials were rejected. Only the generic error
                        // box is shown, with no added message.
                        var user = WebSecurity.GetUser(txtUserName.Value, txtPassword.Password);
                        if (user == null)
                        {
                            ctlLogInError.Visible = true;
                            return;
                        }

                        AhAuthentication.SetAuthCookie(user.Name, false);
                        // Uses the same ReturnUrl rules as the Windows handler: empty, "/", or
                        // non-local values go to the overview page.
                        if (!string.IsNullOrEmpty(this.ReturnUrl) && this.ReturnUrl != "/" && isLocalUrl(this.ReturnUrl))
                            Context.Response.Redirect(this.ReturnUrl);
                        else
                            Context.Response.Redirect(BuildMasterOverviewPage.BuildUrl());
                    }
                    catch (Exception ex)
                    {
                        ctlLogInError.Visible = true;
                        ctlLogInError.Controls.Add(
                            new P(ex.Message)
                        );

                        if (ex is System.DirectoryServices.DirectoryServicesCOMException dsex && dsex.ErrorCode == -2147016661)
                        {
                            ctlLogInError.Controls.Add(
                                new P("A referral typically means the domain name is incorrect (e.g. user@domain.com instead of user@domain.local).")
                            );
                        }
                    }
                })
            { ID = "buildmaster-login-button" };

            return new SimplePageControl
            {
                Controls =
                {
                    new Div(
                        new Element("label", "User name:"),
                        txtUserName
                    ),
                    new Div(
                        new Element("label", "Password:"),
                        txtPassword
                    ),
                    new ActionButtonContainer(btnWindowsLogIn)
                }
            };
        }

        /// <summary>
        /// Empty, so the page imposes no privilege check, consistent with
        /// AuthenticationNotRequired.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }

        protected override void AddSideBySideResources()
        {
            // The page's stylesheet and script are loaded from paths next to the page.
            this.IncludeClientResource(new StylesheetResource("/pages/loginpage.cs.css", this.ClientResourceContext));
            this.IncludeClientResource(new JavascriptResource("/pages/loginpage.cs.js", this.ClientResourceContext));
        }
    }
}
