/*
 * Shows a modal form for the SMTP settings held in BuildMasterConfig.Smtp, with every input
 * prefilled from the current configuration. Send Test Email builds a mail client from the values
 * now in the form, not from the saved ones, and sends one message to the test address. Any failure
 * appears in the error box. Save Changes writes the form values back to the configuration,
 * invalidates the configuration cache and closes the modal. Both handlers stop early when page
 * validation fails.
 */
using System.Net.Mail;
using Privobex.BuildMaster.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration;

[ModalPage]
[CanonicalUrl("/administration/smtp")]
[PageTitle("SMTP Configuration")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
internal sealed class SmtpConfigurationPage : BuildMasterSimplePage
{
    public static string BuildUrl() => BuildUrlBase<SmtpConfigurationPage>();

    protected override void CreateChildControls()
    {
        var ctlError = new InfoBox { BoxType = InfoBoxType.Error, Visible = false };

        var txtEmailFromAddress = new AhTextInput { Required = true, Value = BuildMasterConfig.Smtp.FromAddress };
        var txtServerName = new AhTextInput { Required = true, Value = BuildMasterConfig.Smtp.Host };
        // The port is edited as text restricted to integers, so the saved integer is turned into a
        // string here.
        var txtServerPort = new AhTextInput { Width = 75, Type = ValidationType.Integer, Value = BuildMasterConfig.Smtp.Port.ToString() };
        var chkEnableSSL = new AhCheckboxInput { Checked = BuildMasterConfig.Smtp.SslEnabled, LabelText = "Use SSL/TLS" };
        var txtEmailUser = new AhTextInput { Value = BuildMasterConfig.Smtp.UserName };
        var txtEmailPassword = new AhPasswordInput { PasswordValue = BuildMasterConfig.Smtp.Password };
        var txtToEmail = new AhTextInput();

        var ctlSendTestEmailButton = new PostBackButtonLink { InnerText = "Send Test Email", Class = "button solid blue" };
        ctlSendTestEmailButton.Click = () =>
        {
            // Validation covers the required from-address and host and the integer port. The test
            // address is checked separately below.
            if (!this.IsValid)
                return;

            // The box is hidden first so that a send that now succeeds does not leave an earlier
            // error showing.
            ctlError.Visible = false;

            try
            {
                // The blank check throws into the catch below, so the message appears in the same
                // error box as send failures.
                if (string.IsNullOrWhiteSpace(txtToEmail.Value))
                    throw new InvalidOperationException("Test Email address cannot be blank. Please enter an email address to send the test email to.");

                // When AH.ParseInt yields null, for example when the optional port field is left
                // empty, port 25 is used.
                var client = new BuildMasterSmtpClient(txtServerName.Value, AH.ParseInt(txtServerPort.Value) ?? 25, txtEmailUser.Value, txtEmailPassword.PasswordValue, chkEnableSSL.Checked);
                var message = new MailMessage();

                // MailAddress throws FormatException on a malformed address, and the catch below
                // reports it like a send failure.
                message.From = new MailAddress(txtEmailFromAddress.Value);
                message.To.Add(new MailAddress(txtToEmail.Value));
                message.Subject = "BuildMaster Test Email";
                message.Body = "BuildMaster Test Email sent " + DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss");

                client.Send(message);
            }
            catch (Exception ex)
            {
                ctlError.Visible = true;
                // The error box shows the exception text after a fixed prefix.
                ctlError.Controls.Add(new LiteralHtml("Error sending email: " + ex.Message, true));
            }
        };

        var ctlSaveButton = new PostBackButtonLink { InnerText = "Save Changes", Class = "button solid blue" };
        ctlSaveButton.Click = () =>
        {
            if (!this.IsValid)
                return;

            BuildMasterConfig.Smtp.Host = txtServerName.Value;
            BuildMasterConfig.Smtp.FromAddress = txtEmailFromAddress.Value;
            // Uses the same fallback to 25 as the test send, so an empty port field is saved as
            // 25.
            BuildMasterConfig.Smtp.Port = AH.ParseInt(txtServerPort.Value) ?? 25;
            BuildMasterConfig.Smtp.UserName = txtEmailUser.Value;
            BuildMasterConfig.Smtp.Password = txtEmailPassword.PasswordValue;
            BuildMasterConfig.Smtp.SslEnabled = chkEnableSSL.Checked;

            // Called only after all six settings are assigned.
            BuildMasterConfig.InvalidateCache();
            // The parent page is not refreshed after saving.
            this.CloseModalWindow(refreshParent: false);
        };

        this.MainContent.Add(
            ctlError,
            new SlimFormField("From address:", txtEmailFromAddress),
            new SlimFormField("Host:", txtServerName),
            new SlimFormField("Port:", txtServerPort, chkEnableSSL)
            {
                HelpText = "The default SMTP ports are 25 for unsecured connections and 587 for SSL/TLS connections"
            },
            new SlimFormField("SMTP user name:", txtEmailUser),
            new SlimFormField("SMTP password:", txtEmailPassword),
            new SlimFormField("Test email address:", new Div(txtToEmail, new ActionButtonContainer(ctlSendTestEmailButton))),
            new ActionButtonContainer(ctlSaveButton, new CloseModalButtonLink())
        );
    }
}
