/*
 * Shows a modal admin form for the process's outbound HTTP proxy: no proxy, the operating system's
 * proxy, or a manual host, port, credentials and bypass list. The Test button sends one GET
 * through a throwaway HttpClient built from the form's current values and nothing is saved. Save
 * writes the chosen values into BuildMasterConfig.Proxy, replaces WebRequest.DefaultWebProxy,
 * stamps a static save time and redirects back to this page. For sixty seconds after that stamp,
 * every render of the page shows a notice. A small jQuery script shows the manual fields only when
 * the third option is picked.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration
{
    /// <summary>
    /// Opens as a modal, needs the Admin_ConfigureBuildMaster task and skips license checks.
    /// </summary>
    [ModalPage]
    [PageTitle("Proxy Configuration")]
    [CanonicalUrl("/administration/proxy-configuration")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
    [LicenseNotRequired]
    internal sealed class ProxyConfigurationPage : BuildMasterSimplePage
    {
        public const string PageTitle = "Proxy Configuration";

        /// <summary>
        /// Static, so it is shared by every request and page instance in the process; it stays null
        /// until the first save.
        /// </summary>
        private static DateTime? _ProxySettingsChanged;

        private static string SystemName
        {
            // Only affects the wording of the second dropdown option.
            get { return OperatingSystem.IsWindows() ? "Windows" : "system"; }
        }

        public static string BuildUrl()
        {
            // The Save handler redirects here so the page reloads from the saved config.
            return HttpArgumentProvider.BuildUrl<ProxyConfigurationPage>();
        }

        public static bool ProxySettingsChanged
        {
            // Local-clock window: a save at time T reads true until T plus 60 seconds inclusive,
            // then false, with no cleanup needed.
            get { return _ProxySettingsChanged.HasValue && _ProxySettingsChanged.Value.AddSeconds(60) >= DateTime.Now; }
            private set
            {
                // The setter is private, so only a successful save (or a false assignment) changes
                // it.
                _ProxySettingsChanged = value ? DateTime.Now : null;
            }
        }

        protected override void CreateChildControls()
        {
            // The values "0", "1" and "2" are what Test and Save switch on. A disabled config
            // always selects "0", whatever UseDefault holds.
            var ddlProxyUse = new Select(
                new Option("No Proxy", "0", !BuildMasterConfig.Proxy.Enabled),
                new Option("Use " + SystemName + " proxy settings", "1", BuildMasterConfig.Proxy.Enabled && BuildMasterConfig.Proxy.UseDefault),
                new Option("Manual configuration", "2", BuildMasterConfig.Proxy.Enabled && !BuildMasterConfig.Proxy.UseDefault))
            {
                ID = "ddlProxyUse"
            };

            // The inputs start from the current config; a null BypassUrls becomes an empty
            // textarea instead of failing in Join.
            var txtHost = new AhTextInput() { Value = BuildMasterConfig.Proxy.Host };
            var txtPort = new AhTextInput { Type = ValidationType.Int, Value = BuildMasterConfig.Proxy.Port.ToString() };
            var txtUserName = new AhTextInput() { Value = BuildMasterConfig.Proxy.UserName };
            var txtPassword = new AhPasswordInput() { Password = AH.CreateSecureString(BuildMasterConfig.Proxy.Password) };
            var txtExcludeURLs = new AhTextArea() { Rows = 4, Value = string.Join(Environment.NewLine, BuildMasterConfig.Proxy.BypassUrls ?? []) };
            var chkBypassLocal = new AhCheckboxInput() { LabelText = "Bypass local addresses", Checked = BuildMasterConfig.Proxy.BypassOnLocal };
            // The placeholder also serves as the second candidate when the test URL is chosen.
            var txtTestUrl = new AhTextInput() { Placeholder = "https://site.example" };
            // Hidden until a test result or a save error is written into it.
            var ctlConnectionMessage = new InfoBlock() { Visible = false, Solid = false };

            var btnTest = new PostBackButtonLink()
            {
                InnerText = "Test",
                ClickAsync = async () =>
                {
                    try
                    {
                        // Uses the unsaved form values, so a setup can be tested before saving.
                        // Any value other than "0" or "1" means manual, and an unparseable port
                        // becomes 0.
                        var proxy = ddlProxyUse.SelectedValue switch
                        {
                            "0" => null,
                            "1" => WebRequest.DefaultWebProxy,
                            _ => new WebProxy
                            {
                                BypassProxyOnLocal = chkBypassLocal.Checked,
                                BypassList = string.IsNullOrEmpty(txtExcludeURLs.Value) ? [] : txtExcludeURLs.Value.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries),
                                Address = new UriBuilder("http", txtHost.Value, AH.ParseInt(txtPort.Value) ?? 0).Uri,
                                Credentials = new NetworkCredential(txtUserName.Value, txtPassword.Password)
                            }
                        };

                        // UseProxy is false only for "No Proxy", so that test sends its request
                        // directly.
                        using var handler = new HttpClientHandler { Proxy = proxy, UseProxy = proxy != null };
                        using var client = new HttpClient(handler);
                        // The default User-Agent is replaced by the application name and version,
                        // plus the OS version as a parenthesised comment token.
                        client.DefaultRequestHeaders.UserAgent.Clear();
                        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(PrivobexLib.ApplicationName, PrivobexLib.ApplicationVersion.ToString()));
                        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue($"({Environment.OSVersion})"));
                        var testUrl = AH.CoalesceString(txtTestUrl.Value, txtTestUrl.Placeholder);
                        using var response = await client.GetAsync(testUrl);
                        // Both outcomes show the block. A non-success reply, such as a 407 from
                        // the proxy, shows its status name and the reason phrase the server sent.
                        ctlConnectionMessage.Visible = true;
                        if (response.IsSuccessStatusCode)
                        {
                            ctlConnectionMessage.Controls.AddLiteral("Success!");
                            ctlConnectionMessage.BlockType = InfoBlockType.Success;
                        }
                        else
                        {
                            ctlConnectionMessage.Controls.AddLiteral($"Test failed: {response.StatusCode} {response.ReasonPhrase}");
                            ctlConnectionMessage.BlockType = InfoBlockType.Error;
                        }
                    }
                    catch (HttpRequestException ex)
                    {
                        // Only HttpRequestException is turned into a message here, and BlockType
                        // is left unchanged on this path.
                        ctlConnectionMessage.Controls.AddLiteral("Test failed: " + ex.Message);
                        ctlConnectionMessage.Visible = true;
                    }
                }
            };
            // Styles the test link as a small solid blue button.
            btnTest.Classes.Add("button");
            btnTest.Classes.Add("small");
            btnTest.Classes.Add("solid");
            btnTest.Classes.Add("blue");

            var btnSave = new PostBackButtonLink()
            {
                InnerText = "Save Proxy Settings",
                Click = () =>
                {
                    // Clears host, credentials and bypass data, but Port and UseDefault keep their
                    // earlier values. BypassUrls becomes a one-element array holding an empty
                    // string, not an empty array.
                    if (ddlProxyUse.SelectedValue == "0")
                    {
                        BuildMasterConfig.Proxy.Enabled = false;
                        BuildMasterConfig.Proxy.Host = "";
                        BuildMasterConfig.Proxy.BypassOnLocal = false;
                        BuildMasterConfig.Proxy.BypassUrls = new string[] { "" };
                        BuildMasterConfig.Proxy.Password = "";
                        BuildMasterConfig.Proxy.UserName = "";
                    }
                    else if (ddlProxyUse.SelectedValue == "1")
                    {
                        // Only the two flags change, so stored manual values survive and come back
                        // if manual is chosen again.
                        BuildMasterConfig.Proxy.Enabled = true;
                        BuildMasterConfig.Proxy.UseDefault = true;
                    }
                    else
                    {
                        // The port is checked before anything in this branch is saved.
                        var port = AH.ParseInt(txtPort.Value);
                        // Returning here skips the timestamp, the proxy swap and the redirect. The
                        // page re-renders with the error and the posted values intact.
                        if (port == null)
                        {
                            ctlConnectionMessage.Controls.AddLiteral("A numeric port is required.");
                            ctlConnectionMessage.BlockType = InfoBlockType.Error;
                            ctlConnectionMessage.Visible = true;
                            return;
                        }
                        // Null inputs are stored as empty strings so later reads don't see null.
                        BuildMasterConfig.Proxy.Host = txtHost.Value ?? "";
                        BuildMasterConfig.Proxy.Port = port.Value;
                        BuildMasterConfig.Proxy.UseDefault = false;
                        BuildMasterConfig.Proxy.Enabled = true;
                        BuildMasterConfig.Proxy.BypassOnLocal = chkBypassLocal.Checked;
                        // Splits the same way as Test: "a\r\n\r\nb" becomes ["a","b"], while an
                        // empty box stores [""].
                        BuildMasterConfig.Proxy.BypassUrls = string.IsNullOrEmpty(txtExcludeURLs.Value) ? new string[] { "" } : txtExcludeURLs.Value.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                        BuildMasterConfig.Proxy.Password = AH.Unprotect(txtPassword.Password) ?? "";
                        BuildMasterConfig.Proxy.UserName = txtUserName.Value ?? "";
                    }

                    // Set before the redirect so the reloaded page shows the change notice.
                    ProxySettingsChanged = true;

                    // When system settings are chosen, the process-wide default proxy is set to
                    // the system proxy; otherwise it gets a WebProxy built from the saved
                    // values, or null when proxying is off.
                    if (BuildMasterConfig.Proxy.Enabled && BuildMasterConfig.Proxy.UseDefault)
                        System.Net.WebRequest.DefaultWebProxy = System.Net.WebRequest.GetSystemWebProxy();
                    else
                    {
                        System.Net.WebRequest.DefaultWebProxy = BuildMasterConfig.Proxy.Enabled
                            ? new WebProxy
                            {
                                BypassProxyOnLocal = BuildMasterConfig.Proxy.BypassOnLocal,
                                BypassList = BuildMasterConfig.Proxy.BypassUrls,
                                Address = new UriBuilder("http", BuildMasterConfig.Proxy.Host, BuildMasterConfig.Proxy.Port).Uri,
                                Credentials = new NetworkCredential(BuildMasterConfig.Proxy.UserName, BuildMasterConfig.Proxy.Password)
                            }
                            : null;
                    }

                    // The new request rebuilds every control from the saved config.
                    Context.Response.Redirect(BuildUrl());
                }
            };

            var ctlManualConfiguration = new Div(
                new SlimFormField("Proxy host/server:", txtHost),
                new SlimFormField("Port:", txtPort),
                new SlimFormField("User name:", txtUserName),
                new SlimFormField("Password:", txtPassword),
                new SlimFormField("Exclude URLs:", txtExcludeURLs)
                {
                    HelpText = "By default, all external requests will pass through the proxy unless they're explicitly listed here. URLs should be separated with newlines."
                },
                new SlimFormField("Bypass local:", chkBypassLocal)
                {
                    HelpText = "When Bypass Local Addresses is set, requests to local Internet resources do not use the proxy server. Local requests are identified by the lack of a period (.) in the URI, as in http://webserver/, or access the local server, including http://localhost, http://loopback, or http://127.0.0.1."
                }
            )
            {
                // The ID lets the client script below find this div.
                ID = "ctlManualConfiguration"
            };

            // The notice's visibility is read once while the controls are built, so it reflects
            // the 60-second window at that moment.
            AhControls.Add(
                this.MainContent,
                new InfoBox
                {
                    BoxType = InfoBoxType.Information,
                    Controls =
                    {
                        new H3("Proxy Settings Have Changed!"),
                        new P("The proxy settings have been changed recently. It can take up to a minute for the BuildMaster service (INEDOBMSVC) to reflect this change.")
                    },
                    Visible = ProxySettingsChanged
                },
                new SlimFormField("Proxy usage:", ddlProxyUse),
                ctlManualConfiguration,
                new SlimFormField("Test configuration:", new Div(txtTestUrl, btnTest, ctlConnectionMessage) { Class = "test-proxy-container" })
                {
                    HelpText = "Test the proxy settings by entering a URL outside of the network, e.g. http://site.example/."
                },

                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                ),

                new RenderJQueryDocReadyDelegator(w =>
                {
                    // The handler works on selectedIndex, so it depends on option order rather
                    // than values: indexes 0 and 1 hide the manual fields, and index 2 shows them.
                    // The trailing change() runs once on load so the first render matches the
                    // selected option.
                    w.Write("$('#{0}')", ddlProxyUse.ID);
                    w.Write(".change(function(){");
                    w.Write("if (this.selectedIndex < 2) $('#{0}').hide(); else $('#{0}').show();", ctlManualConfiguration.ID);
                    w.Write("}).change();");
                })
            );
        }

        /// <summary>
        /// Adds this page's own stylesheet, which the test-proxy-container class relies on.
        /// </summary>
        protected override void AddSideBySideResources() => this.IncludeClientResource(new StylesheetResource("proxyconfigurationpage.cs.css"));
    }
}
