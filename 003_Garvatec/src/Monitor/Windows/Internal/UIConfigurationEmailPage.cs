using System;
using System.Net;
using System.Net.Mail;
using System.Windows.Forms;
using Garvatec.Windows.UI;

namespace Garvatec.Monitor.Windows.Internal
{
    /// <summary>
    /// Wizard page for the email server options used to send packages
    /// </summary>
    internal partial class UIConfigurationEmailPage : UserControl, IUIWizardInputPage
    {
        /// <summary>
        /// Set by Initialize; every other member reads it without a null check, so Initialize must
        /// have run with a ConfigurationRequest before OnEnter, Store or the test.
        /// </summary>
        private ConfigurationRequest m_Request;

        /// <summary>
        /// Starts false and changes only through SetNextEnabled, so IsValidChanged fires on real
        /// transitions only.
        /// </summary>
        private bool m_NextEnabled;

        #region Construction

        public UIConfigurationEmailPage()
        {
            InitializeComponent();
            FormTools.ApplyOSFont(this);

            // Offered as suggestions only; the box stays editable, so any text can be typed and
            // ValidateData decides whether it is a number.
            cboEmailPort.Items.Add("25");
            cboEmailPort.Items.Add("587");
            cboEmailPort.SelectedText = "25";
            cboEmailPort.SelectedIndexChanged += cboEmailPort_TextUpdate;
        }

        #endregion

        #region IUIWizardInputPage Implementation

        /// <summary>
        /// A request of another type leaves the field null through the "as" cast, and OnEnter then
        /// throws on first use.
        /// </summary>
        public void Initialize(object requestData)
        {
            m_Request = requestData as ConfigurationRequest;
        }

        public string Title
        {
            get { return "Do you want to specify specific email server options?"; }
        }

        public string Instructions
        {
            get
            {
                return "If you aren't sure that each computer has an email server configured in its machine.config " +
                       "you should specify it here, then test it at the bottom.";
            }
        }

        /// <summary>
        /// Runs each time the page is shown, so edits made on this page and then abandoned are
        /// replaced by the stored configuration.
        /// </summary>
        public void OnEnter()
        {
            //  Setup the intial controls based on the initialized request
            txtEmailServer.Text = m_Request.Configuration.Email.Server;
            txtEmailServerUser.Text = m_Request.Configuration.Email.User;
            txtEmailServerPassword.Text = m_Request.Configuration.Email.Password;

            // A stored port of 0 means "no override"; Store writes 0 back when the box is
            // unchecked, so the two methods must keep this meaning in step.
            if (m_Request.Configuration.Email.Port == 0)
            {
                chkOverrideEmailPort.Checked = false;
            }
            else
            {
                chkOverrideEmailPort.Checked = true;
                cboEmailPort.Text = m_Request.Configuration.Email.Port.ToString();
            }

            chkUseSSL.Checked = m_Request.Configuration.Email.UseSsl;

            // Authentication is not stored as its own flag; it is inferred from whether a user or
            // password was saved, matching Store, which clears both when it is off.
            if (!String.IsNullOrEmpty(txtEmailServerUser.Text) || !String.IsNullOrEmpty(txtEmailServerPassword.Text))
            {
                chkEmailServerAuthentication.Checked = true;
            }
            else
            {
                chkEmailServerAuthentication.Checked = false;
            }

            //  Validate to update the enabled/disabled status of the rest of the controls
            ValidateData();
        }

        public bool IsValid
        {
            get { return m_NextEnabled; }
        }

        /// <summary>
        /// Assumes the wizard calls this only while IsValid is true, because int.Parse below throws
        /// on non-numeric port text that ValidateData would have rejected.
        /// </summary>
        public void Store() 
        {
            //  Apply the provided settings
            m_Request.Configuration.Email.Server = txtEmailServer.Text;

            if (chkOverrideEmailPort.Checked)
            {
                m_Request.Configuration.Email.Port = int.Parse(cboEmailPort.Text);
            } else{
                m_Request.Configuration.Email.Port = 0;
            }

            m_Request.Configuration.Email.UseSsl = chkUseSSL.Checked;

            // Clearing to null rather than keeping the typed values means turning authentication
            // off discards the saved login.
            if (chkEmailServerAuthentication.Checked)
            {
                m_Request.Configuration.Email.Password =  txtEmailServerPassword.Text;
                m_Request.Configuration.Email.User = txtEmailServerUser.Text;
            }
            else
            {
                m_Request.Configuration.Email.Password = null;
                m_Request.Configuration.Email.User = null;
            }
        }

        public event EventHandler IsValidChanged;

        /// <summary>
        /// Copying the delegate first means a handler removed on another thread between the check
        /// and the call cannot cause a null call.
        /// </summary>
        protected void OnIsValidChanged()
        {
            EventHandler tempEvent = IsValidChanged;
            if (tempEvent != null)
                tempEvent(this, new EventArgs());
        }
        #endregion

        #region UI Actions

        private void ActionEmailServerWhatsThis()
        {
            Help.ShowHelp(this, garvatecHelpProvider.HelpNamespace, HelpNavigator.Topic, "Support_Package_Email.html");
        }

        /// <summary>
        /// Sends a test email
        /// </summary>
        private void ActionEmailServerTest()
        {
            // Restored at the end instead of set to true, because ValidateData may have left the
            // button disabled.
            Boolean buttonEnabled = btnEmailServerTest.Enabled;
            btnEmailServerTest.Enabled = false;    //  So we can't test multiple times and create multiple windows
            Cursor = Cursors.WaitCursor;

            //  We need to construct some email to send.  The most important part of the
            //  email is the destination address.  It supplies the From: header as well since that is
            //  what mail servers often consider mail traffic.  We could make this configurable
            //  but really the best thing to do is send to where you want the package to
            //  go since many mail servers will block test messages used as spam.

            try
            {
                var message = new MailMessage(m_Request.Configuration.Packager.DestinationEmailAddress,
                    m_Request.Configuration.Packager.DestinationEmailAddress, "Garvatec Agent Test Message",
                    "This is a test message to verify Garvatec Agent Configuration.");

                // Without an override the client falls back to the port from configuration or the
                // library default, the same as a stored Port of 0.
                SmtpClient client;
                if (chkOverrideEmailPort.Checked)
                {
                    //  Non-default port
                    int portNumber = Convert.ToInt32(cboEmailPort.Text);
                    client = new SmtpClient(txtEmailServer.Text, portNumber);
                }
                else
                {
                    client = new SmtpClient(txtEmailServer.Text);
                }

                //  To use SSL
                client.EnableSsl = chkUseSSL.Checked;

                // Set even when no login is given, so a test without authentication sends no Windows
                // credentials.
                client.UseDefaultCredentials = false; //  So the supplied credentials are used
                if (chkEmailServerAuthentication.Checked)
                {
                    client.Credentials = new NetworkCredential(txtEmailServerUser.Text, txtEmailServerPassword.Text);
                }

                //  Now send the email.  This is the heart of the feature
                client.Send(message);

                //  If we find that the email can be sent then we don't necessarily know it was
                //  received since we didn't include a Delivery or Read request in the message.
                //  However a packet acceptable event should be acceptable for a test message.
                MessageBox.Show("Test message sent successfully." 
                           + "\r\n\r\n"
                           + "Not all configuration problems will result in an error while sending.\r\n"
                           + "Verify that the message was received to ensure the configuration is correct.",
                           "Test Email", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                //  Write an internal log to help diagnose the failure to deliver issue
                Log.WriteMessage(LogMessageSeverity.Warning, LogWriteMode.Queued, 0, ex, null,
                    "Failed to send Test Message", "An end user test message failed to transmit.  This probably "
                    + "indicates an error in the agent configuration supplied by the end user.\r\n"
                    + "Server: {0}\r\n"
                    + "Error: {1}", txtEmailServer.Text, ex.Message);

                //  We also want to indicate the failure to the user.
                Exception tempEx = ex;
                // The outermost SMTP exception is often generic; the innermost one usually names
                // the socket or authentication cause.
                while (tempEx.InnerException != null)
                {
                    tempEx = tempEx.InnerException;
                }

                MessageBox.Show("The test message couldn't be sent.\r\n\r\n" + tempEx.Message, "Test Message",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // Reached as well when building the message or client fails, such as an invalid
            // destination address or port, since that failure is reported by the catch above.
            Cursor = Cursors.Default;
            btnEmailServerTest.Enabled = buttonEnabled;
        }

        /// <summary>
        /// Validates the entered data and sets the appropriate controls state.
        /// </summary>
        private void ValidateData()
        {
            //  Assume the data is complete until a check fails
            Boolean formComplete = true;
            // The test needs a server; with authentication on it also needs the user and password,
            // and every case needs a valid port.
            Boolean testButtonEnabled = false;

            //  If the port is supposed to be overridden it must be a number
            int port;
            // With the override off the port text is ignored, so leftover text never blocks the
            // page.
            if (chkOverrideEmailPort.Checked && !int.TryParse(cboEmailPort.Text, out port))
                formComplete = false;

            //  If the authentication is checked it must have a value
            if (chkEmailServerAuthentication.Checked)
            {
                //  If authentication required then server is required and password required
                if (String.IsNullOrEmpty(txtEmailServer.Text)) //  Server required for test button enable
                    formComplete = false;
                else if (String.IsNullOrEmpty(txtEmailServer.Text) || String.IsNullOrEmpty(txtEmailServerUser.Text)
                    || String.IsNullOrEmpty(txtEmailServerPassword.Text))
                    formComplete = false; //  Must specify all three to continue

                else //  Server will be specified at this point
                    testButtonEnabled = formComplete;
            }
            else if (!String.IsNullOrEmpty(txtEmailServer.Text)) //  Server supplied without authentication can be tested
            {
                // Takes formComplete so an invalid port text also disables the test.
                testButtonEnabled = formComplete;
            }

            //  Last, indicate if this page is complete to continue
            SetNextEnabled(formComplete);

            //  And Last, disable child controls that depend on higher level controls
            var bServerSpecified = !String.IsNullOrEmpty(txtEmailServer.Text);

            // Dependent controls are turned off when no server is given, but their values stay and
            // are still checked above and saved by Store.
            emailPortPanel.Enabled = bServerSpecified;

            chkUseSSL.Enabled = bServerSpecified;

            emailAuthenticationPanel.Enabled = bServerSpecified;

            bool bCboEmailPort = (bServerSpecified && chkOverrideEmailPort.Checked);
            cboEmailPort.Enabled = bCboEmailPort;

            bool bEmailAuthentication = (bServerSpecified && chkEmailServerAuthentication.Checked);
            lblEmailServerUser.Enabled = bEmailAuthentication;
            txtEmailServerUser.Enabled = bEmailAuthentication;

            lblEmailServerPassword.Enabled = bEmailAuthentication;
            txtEmailServerPassword.Enabled = bEmailAuthentication;

            btnEmailServerTest.Enabled = testButtonEnabled;
        }

        private void SetNextEnabled(Boolean enabled)
        {
            // Raising only on change stops repeated keystrokes from flooding the wizard with
            // notifications.
            if (enabled == m_NextEnabled)
                return;

            //  Notify the wizard that there is a change
            m_NextEnabled = enabled;
            OnIsValidChanged();
        }

        #endregion

        #region UI Events

        private void chkUseSSL_CheckedChanged(object sender, EventArgs e)
        {
            ValidateData();
        }

        private void chkOverrideEmailPort_CheckedChanged(object sender, EventArgs e)
        {
            ValidateData();
        }

        private void txtEmailServer_TextChanged(object sender, EventArgs e)
        {
            ValidateData();
        }

        private void txtEmailServerUser_TextChanged(object sender, EventArgs e)
        {
            ValidateData();
        }
        
        private void txtEmailServerPassword_TextChanged(object sender, EventArgs e)
        {
            ValidateData();
        }

        private void chkEmailServerAuthentication_CheckedChanged(object sender, EventArgs e)
        {
            ValidateData();
        }

        private void btnEmailServerTest_Click(object sender, EventArgs e)
        {
            ActionEmailServerTest();
        }

        private void linkEmailServerWhatsThis_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ActionEmailServerWhatsThis();
        }

        /// <summary>
        /// TextUpdate fires only on typing; picking a list item raises SelectedIndexChanged, which
        /// the constructor also routes here.
        /// </summary>
        private void cboEmailPort_TextUpdate(object sender, EventArgs e)
        {
            ValidateData();
        }

        #endregion
    }
}
