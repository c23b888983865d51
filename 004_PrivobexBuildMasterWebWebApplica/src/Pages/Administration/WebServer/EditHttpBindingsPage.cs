/*
 * Builds a modal administration form for editing the web server's HTTP and HTTPS bindings,
 * pre-filled from the first plain and the first HTTPS entry in WebServerUrls. Settings for the
 * scheme the current request arrived on are rendered as plain text rather than inputs, while the
 * other scheme gets editable, collapsible fields. Nothing is saved here: on postback the chosen
 * values are packed into a ConfirmHttpBindingsPage URL and the browser is redirected there. The
 * validators and the postback handler are closures over the controls created in
 * CreateChildControls, so they read the same instances that render the form.
 */
using System;
using System.Linq;
using System.Web;
using Privobex.BuildMaster.Web;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.BuildMaster.SharedConfig;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.WebServer
{
    /// <summary>
    /// The page opens as a modal and is reachable only by users granted the
    /// Admin_ConfigureBuildMaster task.
    /// </summary>
    [ModalPage]
    [CanonicalUrl("/administration/web-server/edit-bindings")]
    [PageTitle("Edit HTTP/HTTPS Bindings")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
    internal sealed class EditHttpBindingsPage : BuildMasterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<EditHttpBindingsPage>();

        /// <summary>
        /// The whole form, its validators and the submit handler are built in this one method, so
        /// every control is a local captured by the lambdas below.
        /// </summary>
        protected override void CreateChildControls()
        {
            // If the scheme is neither value, both flags are false and both protocols render as
            // editable inputs.
            var connectedViaHttp = this.Context.Request.Url.Scheme == "http";
            var connectedViaHttps = this.Context.Request.Url.Scheme == "https";

            // Only the first binding of each kind is read; any further entries in WebServerUrls
            // are neither shown nor forwarded.
            var httpBinding = WebServerUrls.FirstOrDefault(b => !b.IsHttps);
            var httpsBinding = WebServerUrls.FirstOrDefault(b => b.IsHttps);

            // True when either existing binding has a concrete host name, which selects hostname
            // mode. For example, HTTP on "*" and HTTPS on "build.local" gives true, so the
            // dropdown starts on "hostname".
            var hostless = (httpBinding != null && httpBinding.HostName != "*") || (httpsBinding != null && httpsBinding.HostName != "*");

            var ddlBindingType = new Select(
                new Option("Bind to Port (Preferred)", "port", !hostless),
                new Option("Bind to Host Name & Port", "hostname", hostless)
            )
            {
                SelectedValue = hostless ? "hostname" : "port"
            };

            var chkEnableHttp = new AhCheckboxInput("Enabled")
            {
                Checked = httpBinding != null
            };
            // ServerValidateIfNullOrEmpty makes an empty box still reach the lambda. It fails only
            // when the page was loaded over HTTPS, HTTP is enabled, hostname mode is chosen and
            // the value is blank. Otherwise it passes, because the HTTP side is not editable over
            // HTTP.
            var txtHttpHostName = new AhTextInput
            {
                Placeholder = "e.g. buildmaster.mycorp.local",
                Value = httpBinding?.HostName,
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = (val) => !connectedViaHttps || !chkEnableHttp.Checked || ddlBindingType.SelectedValue != "hostname" || !string.IsNullOrWhiteSpace(val)
                    ? true
                    : new ValidationResults(false, "Hostname required"),
            };
            // The placeholder doubles as the displayed port in the read-only branch, and 8624 is
            // also the default used on submit.
            var txtHttpPort = new AhTextInput
            {
                Type = ValidationType.Integer,
                Placeholder = "8624",
                Value = httpBinding?.Port.ToString()
            };

            var chkEnableHttps = new AhCheckboxInput("Enabled")
            {
                Checked = httpsBinding != null
            };
            // This check mirrors the HTTP one: it can only fail when the page was loaded over
            // HTTP, since only then are these HTTPS inputs editable.
            var txtHttpsHostName = new AhTextInput
            {
                Placeholder = "e.g. buildmaster.mycorp.local",
                Value = httpsBinding?.HostName,
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = (val) => !connectedViaHttp || !chkEnableHttps.Checked || ddlBindingType.SelectedValue != "hostname" || !string.IsNullOrWhiteSpace(val)
                    ? true
                    : new ValidationResults(false, "Hostname required"),
            };
            var txtHttpsPort = new AhTextInput
            {
                Type = ValidationType.Integer,
                Placeholder = "8625",
                Value = httpsBinding?.Port.ToString()
            };
            // Starts from the stored configuration value and is shown in both HTTPS branches.
            var chkUseHttpsRedirection = new AhCheckboxInput("Redirect HTTP port to HTTPS port")
            {
                Checked = BuildMasterConfig.Web.UseHttpsRedirection
            };

            var outer = new Div(
                new SlimFormField("URL Binding Type:", ddlBindingType)
            );

            // The HTTP settings are shown as text, using the stored host name in hostname mode or
            // "*" otherwise. The port falls back to the placeholder text when no binding exists.
            if (connectedViaHttp)
            {
                AhControls.Add(outer.Controls,
                    new SlimFormField(
                        "HTTP Binding:",
                        new I("Enabled (access via HTTPS to edit HTTP settings)")
                    ),
                    new SlimFormField(
                        "HTTP Hostname:",
                        ddlBindingType.SelectedValue == "hostname" ? txtHttpHostName.Value : (object)new I("* (all host names)")
                    ),
                    new SlimFormField(
                        "HTTP Port:",
                        AH.CoalesceString(txtHttpPort.Value, txtHttpPort.Placeholder)
                    )
                );
            }
            else
            {
                // The host name input and the "* (all host names)" label toggle against each other
                // on the dropdown value. The whole group is hidden until the HTTP checkbox is
                // ticked.
                AhControls.Add(outer.Controls,
                    new SlimFormField(
                        "HTTP Binding:",
                        chkEnableHttp
                    ),
                    new Hideable(
                        new Div(
                            new SlimFormField(
                                "HTTP Hostname:",
                                new Hideable(txtHttpHostName) { Hideable.ShowIf(ddlBindingType, "hostname") },
                                new Hideable(new I("* (all host names)")) { Hideable.HideIf(ddlBindingType, "hostname") }
                            ),
                            new SlimFormField(
                                "HTTP Port:",
                                txtHttpPort
                            )
                        )
                    ) { Hideable.ShowIfChecked(chkEnableHttp) }
                );
            }

            // This is the read-only HTTPS branch, built the same way as the HTTP one. Redirection
            // stays editable here because it is an ordinary checkbox.
            if (connectedViaHttps)
            {
                AhControls.Add(outer.Controls,
                    new SlimFormField(
                        "HTTPS Binding:",
                        new I("Enabled (access via HTTP to edit HTTPS settings)")
                    ),
                    new SlimFormField(
                        "HTTPS Hostname:",
                        ddlBindingType.SelectedValue == "hostname" ? txtHttpsHostName.Value : (object)new I("* (all host names)")
                    ),
                    new SlimFormField(
                        "HTTPS Port:",
                        AH.CoalesceString(txtHttpsPort.Value, txtHttpsPort.Placeholder)
                    ),
                    new SlimFormField(
                        "HTTPS Redirection:",
                        chkUseHttpsRedirection
                    )
                );
            }
            else
            {
                var tlsOptions = new Div();

                // Without a certificate, the HTTPS inputs are replaced by a warning linking to the
                // certificate page. The enable checkbox is still rendered below.
                if (WebServerCertificate == null)
                {
                    tlsOptions.Controls.Add(InfoBox.Warning("Before configuring a HTTPS binding, you'll need to ", new A(ChangeCertificatePage.BuildUrl(), "configure a certificate"), "."));
                }
                else
                {
                    AhControls.Add(tlsOptions.Controls,
                        new SlimFormField(
                            "HTTPS Hostname:",
                            new Hideable(txtHttpsHostName) { Hideable.ShowIf(ddlBindingType, "hostname") },
                            new Hideable(new I("* (all host names)")) { Hideable.HideIf(ddlBindingType, "hostname") }
                        ),
                        new SlimFormField(
                            "HTTPS Port:",
                            txtHttpsPort
                        ),
                        new SlimFormField(
                            "HTTPS Redirection:",
                            chkUseHttpsRedirection
                        )
                    );
                }

                // tlsOptions, whether it holds the warning or the inputs, is shown only while the
                // HTTPS checkbox is ticked.
                AhControls.Add(outer.Controls,
                    new SlimFormField(
                        "HTTPS Binding:",
                        chkEnableHttps
                    ),
                    new Hideable(tlsOptions) { Hideable.ShowIfChecked(chkEnableHttps) }
                );
            }

            // The action row holds a link to certificate configuration, the confirm postback and a
            // cancel button that closes the modal.
            AhControls.Add(this.MainContent,
                outer,
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(ChangeCertificatePage.BuildUrl(), "Configure Certificate")
                        {
                            Hollow = true,
                            Color = ButtonColor.Gray
                        }
                    ),
                    new PostBackButtonLink(
                        "Confirm Changes »",
                        () =>
                        {
                            // A protocol counts as enabled if it is the one in use and already
                            // bound, which is displayed as text with no checkbox, or if its
                            // checkbox is ticked. Over HTTP with an existing HTTP binding,
                            // enableHttp is true regardless of chkEnableHttp.
                            var enableHttp = (httpBinding != null && connectedViaHttp) || chkEnableHttp.Checked;
                            var enableHttps = (httpsBinding != null && connectedViaHttps) || chkEnableHttps.Checked;

                            // Each disabled protocol passes null for its host and port, and
                            // redirection is passed only when HTTPS is enabled. In port mode the
                            // host is "*", and in hostname mode a null value also becomes "*". An
                            // unparsable or empty port becomes 8624 or 8625, so an enabled HTTP
                            // binding with an empty port box is forwarded as "*" on 8624.
                            this.Context.Response.Redirect(
                                ConfirmHttpBindingsPage.BuildUrl(
                                    enableHttp,
                                    enableHttps,
                                    enableHttp
                                        ? ddlBindingType.SelectedValue == "port"
                                            ? "*"
                                            : txtHttpHostName.Value ?? "*"
                                        : null,
                                    enableHttp
                                        ? (AH.ParseInt(txtHttpPort.Value) ?? 8624)
                                        : null,
                                    enableHttps
                                        ? ddlBindingType.SelectedValue == "port"
                                            ? "*"
                                            : txtHttpsHostName.Value ?? "*"
                                        : null,
                                    enableHttps
                                        ? (AH.ParseInt(txtHttpsPort.Value) ?? 8625)
                                        : null,
                                    enableHttps
                                        ? chkUseHttpsRedirection.Checked
                                        : null
                                )
                            );
                        }
                    ),
                    new CloseModalButtonLink("cancel")
                    )
            );
        }
    }
}
