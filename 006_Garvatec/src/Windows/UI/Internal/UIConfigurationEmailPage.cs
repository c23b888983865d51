using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Mail;
using System.Windows.Forms;
using Garvatec.Analyst.Data;
using Garvatec.Monitor;

namespace Garvatec.Windows.UI.Internal
{
    /// <summary>
    /// The Wizard Input Page with which the user can specify how the configuration is generated
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Class is essentially an automated configuration wizard, very complex by design")]
    internal partial class UIConfigurationEmailPage : UserControl, IUIWizardInputPage
    {
        /// <summary>
        /// Set by Initialize and read by every other member. If the request data isn't a
        /// ConfigurationRequest, this stays null and OnEnter and Store fail.
        /// </summary>
        private ConfigurationRequest m_Request;
        /// <summary>
        /// Starts false. It changes only through SetNextEnabled, so IsValidChanged fires once per
        /// actual change.
        /// </summary>
        private bool m_NextEnabled;

        /// <summary>
        /// Event when the enable state of the Next button should be changed.
        /// </summary>
        public event EventHandler IsValidChanged;

        public UIConfigurationEmailPage()
        {
            InitializeComponent();
            FormTools.ApplyOSFont(this);
            FormTools.FixHelpProviderPath(garvatecHelpProvider);

            //set up default values
            cboEmailPort.Items.Add("25");
            cboEmailPort.Items.Add("587");
            cboEmailPort.SelectedText = "25";
            cboEmailPort.SelectedIndexChanged += cboEmailPort_TextUpdate;
        }

        public void Initialize(object requestData)
        {
            m_Request = requestData as ConfigurationRequest;
        }

        /// <summary>
        /// The title the user should see for this page of the wizard.
        /// </summary>
        public string Title
        {
            get
            {
                return "Do you want to specify specific email server options?";
            }
        }

        /// <summary>
        /// The instructions the use should see for this page of the wizard.
        /// </summary>
        public string Instructions
        {
            get
            {
                return "If you aren't sure that each computer has an email server configured in its machine.config you should specify it here, then test it at the bottom.";
            }
        }

        string IUIWizardPage.Name
        {
            get { return Name; }
        }

        public void OnEnter()
        {
            txtEmailServer.Text = m_Request.Configuration.Email.Server;
            txtEmailServerUser.Text = m_Request.Configuration.Email.User;
            txtEmailServerPassword.Text = m_Request.Configuration.Email.Password;
            // A port of 0 means "no override". Store writes 0 whenever the override box is
            // unchecked, so the two methods round-trip.
            if (m_Request.Configuration.Email.Port == 0)
            {
                chkOverrideEmailPort.Checked = false;
            } else {
                chkOverrideEmailPort.Checked = true;
                cboEmailPort.Text = m_Request.Configuration.Email.Port.ToString();
            }
            chkUseSSL.Checked = m_Request.Configuration.Email.UseSsl;

            // No flag is stored for authentication, so it is inferred here. Store nulls both user
            // and password when authentication is off, which makes any non-empty value mean it was
            // on.
            if (!String.IsNullOrEmpty(txtEmailServerUser.Text) || !String.IsNullOrEmpty(txtEmailServerPassword.Text))
            {
                chkEmailServerAuthentication.Checked = true;
            } else {
                chkEmailServerAuthentication.Checked = false;
            }

            // Setting a Checked value that doesn't change raises no CheckedChanged event. This
            // call makes sure the enable states and IsValid always match what was just loaded.
            ValidateData();
        }

        public bool IsValid
        {
            get { return m_NextEnabled; }
        }

        public void Store(ref bool cancel)
        {
            m_Request.Configuration.Email.Server = txtEmailServer.Text;
            if (chkOverrideEmailPort.Checked)
            {
                // Int32.Parse throws on non-numeric text. ValidateData keeps IsValid false while
                // the override is checked and the port text doesn't parse.
                m_Request.Configuration.Email.Port = Int32.Parse(cboEmailPort.Text);
            } else {
                m_Request.Configuration.Email.Port = 0;
            }
            m_Request.Configuration.Email.UseSsl = chkUseSSL.Checked;

            // Clearing both values when unchecked is what lets OnEnter show the box unchecked next
            // time.
            if (chkEmailServerAuthentication.Checked)
            {
                m_Request.Configuration.Email.Password = txtEmailServerPassword.Text;
                m_Request.Configuration.Email.User = txtEmailServerUser.Text;
            } else {
                m_Request.Configuration.Email.Password = null;
                m_Request.Configuration.Email.User = null;
            }
        }

        /// <summary>
        /// Raises the event when the enable state of the Next button should be changed.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "We can only fire the event if somebody has subscribed to it")]
        [SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate", Justification = "We're not changing anything that uses this original method signature")]
        protected void OnIsValidChanged()
        {
            // Copy the delegate first so a subscriber removed between the null check and the call
            // can't leave a null to invoke.
            EventHandler handler = IsValidChanged;
            if (handler != null)
            {
                handler(this, new EventArgs());
            }
        }

        #region Private event driven methods

        private void ActionEmailServerWhatsThis()
        {
            Help.ShowHelp(this, garvatecHelpProvider.HelpNamespace, HelpNavigator.Topic, "Support_Package_Email.html");
        }

        private void ActionEmailServerTest()
        {
            // Disable the button so the test can't be started twice, and remember its state so it
            // can be restored afterwards.
            var reEnableButton = btnEmailServerTest.Enabled;
            btnEmailServerTest.Enabled = false;
            //first let's put up a wait cursor
            using (new WaitCursorManager(this))
            {
                try
                {
                    // The test message goes to the packager's destination address and uses the same
                    // address as the sender.
                    var message = new MailMessage(m_Request.Configuration.Packager.DestinationEmailAddress, //from 
                                                        m_Request.Configuration.Packager.DestinationEmailAddress, //to 
                                                        "Loupe Agent Test Message", //subject 
                                                        "This is a test message to verify Loupe Agent Configuration."); //body 

                    SmtpClient smtpClient;
                    // Without an override, SmtpClient takes its port from the application's mail
                    // settings, or 25.
                    if (chkOverrideEmailPort.Checked)
                    {
                        // Convert.ToInt32 throws on non-numeric text. The button is only enabled when
                        // the port text parses or the override is off.
                        var port = Convert.ToInt32(cboEmailPort.Text); //port that server is covering
                        smtpClient = new SmtpClient(txtEmailServer.Text, port); //smtp sever
                    } else 
                    {
                        smtpClient = new SmtpClient(txtEmailServer.Text);
                    }
                    smtpClient.EnableSsl = chkUseSSL.Checked; //use ssl encryption to communicate with smtp server
                    // Without this, the current Windows user's credentials could be sent when no
                    // sign-in was entered.
                    smtpClient.UseDefaultCredentials = false;

                    if (chkEmailServerAuthentication.Checked)
                    {
                        //if authentication is required, we must pass in a network credential object.
                        //this is created with a username and password as a parameter
                        smtpClient.Credentials = new NetworkCredential(txtEmailServerUser.Text, txtEmailServerPassword.Text);
                    }
                    smtpClient.Send(message); //send message to smtp server
                    MessageBox.Show("Test message sent successfully.\r\n\r\nNot all configuration problems will result in an error while sending.\r\nVerify that the message was received to ensure the configuration is correct.", "Test Email", MessageBoxButtons.OK, MessageBoxIcon.Information);
                } catch (Exception ex)
                {
                    Log.WriteMessage(LogMessageSeverity.Warning, LogWriteMode.Queued, 0, ex, null, "Failed to send Test Message", "An end user test message failed to transmit.  This probably indicates an error in the agent configuration supplied by the end user.\r\nServer: {0}\r\nError: {1}", txtEmailServer.Text, ex.Message);
                    // Send failures often wrap the real cause (for example a socket or
                    // authentication error). The full exception is logged, and only the innermost
                    // message is shown to the user.
                    var innermostException = ex;
                    while (innermostException.InnerException != null)
                    {
                        innermostException = innermostException.InnerException;
                    }

                    MessageBox.Show("The test message couldn't be sent.\r\n\r\n" + innermostException.Message, "Test Message", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }

            btnEmailServerTest.Enabled = reEnableButton;
        }

        #region Methods, properties and event handlers

        /// <summary>
        /// Next is blocked only by an overridden port that doesn't parse, or by authentication with
        /// a blank server, user or password. Test additionally needs a server name.
        /// </summary>
        private void ValidateData()
        {
            bool enabled = true;
            bool testEnabled = false;

            //this is only required if we're overriding the port
            if (chkOverrideEmailPort.Checked)
            {
                int portNumber;
                if ((Int32.TryParse(cboEmailPort.Text, out portNumber) == false))
                {
                    enabled = false; //invalid port number in port field
                }
            }

            if (chkEmailServerAuthentication.Checked)
            {
                if (String.IsNullOrEmpty(txtEmailServer.Text))
                {
                    enabled = false; //authentication checked but no server provided
                } else if ((String.IsNullOrEmpty(txtEmailServer.Text) || String.IsNullOrEmpty(txtEmailServerUser.Text) ||
                    String.IsNullOrEmpty(txtEmailServerPassword.Text)))
                {
                    enabled = false; //some required fields are blank for auth to user
                } else {
                    testEnabled = enabled;
                }
            } else if (String.IsNullOrEmpty(txtEmailServer.Text) == false) {
                testEnabled = enabled;
            }
            // This is a no-op unless the result differs from the current IsValid.
            SetNextEnabled(enabled); //there is nothing invalid on this page

            //the email server controls can only be enabled if we're overriding the email server
            var emailOverideEnabled = String.IsNullOrEmpty(txtEmailServer.Text) == false;
            emailPortPanel.Enabled = emailOverideEnabled;
            chkUseSSL.Enabled = emailOverideEnabled;
            emailAuthenticationPanel.Enabled = emailOverideEnabled;

            //the port to use is only enabled if both we're overriding the server and the port is overridden
            var emailPortOverrideEnabled = emailOverideEnabled && chkOverrideEmailPort.Checked;
            cboEmailPort.Enabled = emailPortOverrideEnabled;

            //server authentication user and password boxes are only enabled if we're overriding the server and authenticating
            var emailAuthenticationEnabled = emailOverideEnabled && chkEmailServerAuthentication.Checked;
            lblEmailServerUser.Enabled = emailAuthenticationEnabled;
            txtEmailServerUser.Enabled = emailAuthenticationEnabled;
            lblEmailServerPassword.Enabled = emailAuthenticationEnabled;
            txtEmailServerPassword.Enabled = emailAuthenticationEnabled;

            btnEmailServerTest.Enabled = testEnabled;
        }

        private void SetNextEnabled(bool enabled)
        {
            // Validation runs on every keystroke, so unchanged states must not raise
            // IsValidChanged.
            if (enabled == m_NextEnabled)
            {
                return;
            }

            m_NextEnabled = enabled;
            OnIsValidChanged();
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "We validate immediately")]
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

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Standard UI EventHandlerr")]
        private void btnEmailServerTest_Click(object sender, EventArgs e)
        {
            ActionEmailServerTest();
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Standard UI EventHandlerr")]
        private void  linkEmailServerWhatsThis_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ActionEmailServerWhatsThis();
        }

        private void cboEmailPort_TextUpdate(object sender, EventArgs e)
        {
            ValidateData(); //this control doesn't fire the full on TextChanged method, but this one so we have to add this handler
        }

        // Keeps the port combo box just to the right of the auto-sized port check box.
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Standard event handler")]
        private void chkOverrideEmailPort_Resize(object sender, EventArgs e)
        {
            // For example, a check box at Left 0 with Width 198 and a left margin of 3 puts the
            // combo box at 201.
            var ourLeft = chkOverrideEmailPort.Left + chkOverrideEmailPort.Width + cboEmailPort.Margin.Left;
            if (ourLeft != cboEmailPort.Left)
            {
                cboEmailPort.Left = ourLeft;
            }
        }
        #endregion

        #endregion
    }
}
