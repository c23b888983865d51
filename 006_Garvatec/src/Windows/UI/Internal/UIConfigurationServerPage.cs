/*
 * Edits the server connection part of a ConfigurationRequest as one wizard page. Initialize must
 * be called before OnEnter or Store, because both read m_Request. OnEnter copies the stored
 * ServerConfiguration into the controls, and Store writes the controls back. Every control change
 * reruns ValidateData, which recomputes validity, enables only the inputs for the chosen option
 * and moves the test panel beside the selected radio button. IsValidChanged fires only when
 * validity actually flips. The Test button starts an asynchronous HubConnection check, and its
 * completion handler moves back to the UI thread, reports the result and unsubscribes itself.
 */
using System;
using System.Windows.Forms;

using Garvatec;
using Garvatec.Messaging;
using Garvatec.Monitor;
using Garvatec.Server.Client;

namespace Garvatec.Windows.UI.Internal
{
    /// <summary>
    /// Private UI class for wizard functionality
    /// </summary>
    /// <remarks>
    /// This class is part of the set of classes that build a "wizard" UI into the assembly.  This class is the first page of the configuration
    /// wizard, gathering the SDS account name if they answer yes to having a garvatec service account.
    /// </remarks>
    internal partial class UIConfigurationServerPage : UserControl, IUIWizardInputPage
    {
        /// <summary>
        /// Shown in lblTestStatus after a successful connection test.
        /// </summary>
        private const string TestPassedCaption = "Connection valid";
        /// <summary>
        /// Set by Initialize; it stays null if requestData is not a ConfigurationRequest, and then
        /// OnEnter and Store throw.
        /// </summary>
        private ConfigurationRequest m_Request;
        /// <summary>
        /// Backs IsValid; it changes only through SetNextEnabled, so listeners hear only real
        /// transitions.
        /// </summary>
        private bool m_NextEnabled;
        private EventHandler m_IsValidChanged;
        /// <summary>
        /// Holds the Test button's enabled state from before a test starts, so the completion
        /// handler can restore it.
        /// </summary>
        private bool m_ServerTestState;

        /// <summary>
        /// Raised when the validity of the page changes
        /// </summary>
        public event EventHandler IsValidChanged
        {
            add { m_IsValidChanged += value; }
            remove { m_IsValidChanged -= value; }
        }

        public UIConfigurationServerPage()
        {
            // Runs first so the designer's controls exist before the page and help provider are
            // passed to the FormTools helpers.
            InitializeComponent();

            FormTools.ApplyOSFont(this);
            FormTools.FixHelpProviderPath(garvatecHelpProvider);
        }

        public void Initialize(object requestData)
        {
            m_Request = requestData as ConfigurationRequest;
        }

        public string Title
        {
            get { return "What Loupe Server would you like to use?"; }
        }

        public string Instructions
        {
            get { return "Provide connection information for the server you'd like to use, then you can test it to make sure you're all set."; }
        }

        public void OnEnter()
        {
            ServerConfiguration sdsConfiguration = m_Request.Configuration.Server;

            optUseGarvatecSDS.Checked = sdsConfiguration.UseGarvatecService;
            // Set to the inverse so exactly one of the two options is selected.
            optUsePrivateSDS.Checked = !optUseGarvatecSDS.Checked;

            txtCustomerName.Text = sdsConfiguration.CustomerName;
            txtSdsServer.Text = sdsConfiguration.Server;
            txtAppPath.Text = sdsConfiguration.ApplicationBaseDirectory;

            // A port of 0 means "use the default port". For example, Port 8080 checks the override
            // box and puts "8080" in the combo box, while 0 leaves the combo box text untouched.
            if(sdsConfiguration.Port == 0)
            {
                chkOverrideServerPort.Checked = false;
            }
            else
            {
                chkOverrideServerPort.Checked = true;
                cboServerPort.Text = sdsConfiguration.Port.ToString();
            }

            chkUseSSL.Checked = sdsConfiguration.UseSsl;

            //don't show the link if the client has an SDS account
            linkGarvatecSDS.Visible = !m_Request.ClientHasSdsConnection;

            // Runs even though the assignments above may already have triggered validation,
            // because an assignment that does not change a value raises no change event.
            ValidateData();
        }

        public bool IsValid
        {
            get { return m_NextEnabled; }
        }

        /// <summary>
        /// Never sets cancel, so this method never vetoes leaving the page. Values for the
        /// unselected option are saved too, so server details are kept when the service is chosen.
        /// </summary>
        public void Store(ref bool cancel)
        {
            ServerConfiguration sdsConfiguration = m_Request.Configuration.Server;

            sdsConfiguration.UseGarvatecService = optUseGarvatecSDS.Checked;

            sdsConfiguration.CustomerName = txtCustomerName.Text;
            sdsConfiguration.Server = txtSdsServer.Text;
            sdsConfiguration.ApplicationBaseDirectory = txtAppPath.Text;
            // Stays 0 when the override is unchecked or the text is not a number, since TryParse
            // outputs 0 on failure. "abc" is therefore stored as 0, which OnEnter reads back as no
            // override.
            int sdsPort = 0;
            if (chkOverrideServerPort.Checked)
                int.TryParse(cboServerPort.Text, out sdsPort);
            sdsConfiguration.Port = sdsPort;
            sdsConfiguration.UseSsl = chkUseSSL.Checked;
        }

        public static void DisplayServerInfoPage()
        {
            Log.DisplayWebPage("garvatec-sds-info.aspx");
        }

        protected void OnIsValidChanged()
        {
            // Copying the delegate avoids a race where the last handler unsubscribes between the
            // null check and the call.
            EventHandler copy = m_IsValidChanged;
            if (copy != null)
                copy(this, new EventArgs());
        }

        private void ActionSdsServerTest()
        {
            // Disabling the button while a test runs prevents a second overlapping test.
            m_ServerTestState = btnSdsServerTest.Enabled;
            btnSdsServerTest.Enabled = false;
            UseWaitCursor = true;

            //parse the server port out only if they are trying to use it
            int sdsPort = 0;
            if (chkOverrideServerPort.Checked)
            {
                int.TryParse(cboServerPort.Text, out sdsPort);
            }

            // Subscribes before starting the call so a fast completion is not missed; the handler
            // removes itself once it finishes.
            HubConnection.CanConnectCompleted += HubConnectionCanConnectCompleted;
            HubConnection.CanConnectAsync(optUseGarvatecSDS.Checked, txtCustomerName.Text, txtSdsServer.Text, 
                                                  sdsPort, chkUseSSL.Checked, txtAppPath.Text);
        }

        private void HubConnectionCanConnectCompleted(object sender, HubConnectionCanConnectEventArgs e)
        {
            //we may have gotten this call back on some other thread, so correct that right off the bat
            if (InvokeRequired)
            {
                HubConnectionCanConnectEventHandler invoker = HubConnectionCanConnectCompleted;
                BeginInvoke(invoker, sender, e);
                return;
            }

            if (e.IsValid)
            {
                lblTestStatus.Text = TestPassedCaption;
            }
            else
            {
                lblTestStatus.Text = "Unable to connect to server";
                string messageText = string.Format("Unable to establish a connection to the server because:\r\n{0}\r\n", e.Message);
                MessageBox.Show(messageText, "Unable to Connect to Server", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            btnSdsServerTest.Enabled = m_ServerTestState;
            UseWaitCursor = false;

            // Pairs with the subscription in ActionSdsServerTest, so each test adds exactly one
            // handler and it does not stay attached.
            HubConnection.CanConnectCompleted -= HubConnectionCanConnectCompleted;
        }

        /// <summary>
        /// With the service option, the account name must be non-blank. With a private server, the
        /// server name must be non-blank and, if the override is checked, the port must parse as an
        /// int. For example, "   " fails the Trim check, and "443x" fails when the override is
        /// checked.
        /// </summary>
        private void ValidateData()
        {
            bool valid = true;

            int ignoreInt;

            if (optUseGarvatecSDS.Checked)
            {
                // The IsNullOrEmpty check comes first so Trim is never called on null text.
                if (string.IsNullOrEmpty(txtCustomerName.Text) || string.IsNullOrEmpty(txtCustomerName.Text.Trim()))
                    valid = false;

                // Moves the test panel to the row of whichever option is selected.
                if (optUseGarvatecSDS.Top != testConnectionPanel.Top)
                {
                    testConnectionPanel.Top = optUseGarvatecSDS.Top;
                }
            }
            else
            {
                if (string.IsNullOrEmpty(txtSdsServer.Text) || string.IsNullOrEmpty(txtSdsServer.Text.Trim()))
                    valid = false;

                if (chkOverrideServerPort.Checked)
                {
                    if (!int.TryParse(cboServerPort.Text, out ignoreInt))
                        valid = false;
                }

                if (optUsePrivateSDS.Top != testConnectionPanel.Top)
                {
                    testConnectionPanel.Top = optUsePrivateSDS.Top;
                }
            }

            SetNextEnabled(valid);

            // Enables only the inputs for the chosen option; the port box also needs the override
            // checked.
            bool usePrivateServer = optUsePrivateSDS.Checked;
            serverPortPanel.Enabled = usePrivateServer;
            chkUseSSL.Enabled = usePrivateServer;

            if (privateSdsPanel.Enabled != usePrivateServer)
                privateSdsPanel.Enabled = usePrivateServer;

            if (garvatecSdsPanel.Enabled != !usePrivateServer)
                garvatecSdsPanel.Enabled = !usePrivateServer;

            cboServerPort.Enabled = usePrivateServer && chkOverrideServerPort.Checked;

            // The Test button follows validity, and any earlier result is cleared after each edit,
            // so a passed caption never refers to values changed since.
            btnSdsServerTest.Enabled = valid;
            lblTestStatus.Text = null;
        }

        private void SetNextEnabled(bool enabled)
        {
            // m_NextEnabled starts false, so a first valid check raises IsValidChanged but a first
            // invalid one does not.
            if (enabled == m_NextEnabled)
                return;  //nothing to change

            m_NextEnabled = enabled;
            OnIsValidChanged();
        }

        private void chkUseSSL_CheckedChanged(object sender, System.EventArgs e)
        {
            ValidateData();
        }

        /// <summary>
        /// Wired to the server port override checkbox.
        /// </summary>
        private void chkOverrideEmailPort_CheckedChanged(object sender, EventArgs e)
        {
            ValidateData();
        }

        private void txtCustomerName_TextChanged(object sender, System.EventArgs e)
        {
            ValidateData();
        }

        private void txtSdsServer_TextChanged(object sender, System.EventArgs e)
        {
            ValidateData();
        }

        private void btnSdsServerTest_Click(object sender, System.EventArgs e)
        {
            ActionSdsServerTest();
        }

        private void cboServerPort_TextUpdate(object sender, EventArgs e)
        {
            ValidateData();
        }

        private void optUseGarvatecSDS_CheckedChanged(object sender, EventArgs e)
        {
            ValidateData();
        }

        private void optUsePrivateSDS_CheckedChanged(object sender, EventArgs e)
        {
            ValidateData();
        }

        private void linkGarvatecSDS_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            DisplayServerInfoPage();
        }

        private void chkOverrideServerPort_Resize(object sender, EventArgs e)
        {
            //whenever the width of the checkbox changes, the ComboBox will move left or right to align properly...
            int leftPosition = chkOverrideServerPort.Left + chkOverrideServerPort.Width + cboServerPort.Margin.Left;
            if (leftPosition != cboServerPort.Left)
                cboServerPort.Left = leftPosition;
        }

        /// <summary>
        /// Explicit interface implementation that returns the control's Name, which the designer
        /// sets.
        /// </summary>
        string IUIWizardPage.Name
        {
            get { return Name; }
        }
    }
}
