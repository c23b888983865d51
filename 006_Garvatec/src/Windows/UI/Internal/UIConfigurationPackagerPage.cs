namespace Garvatec.Windows.UI.Internal
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// The interface package option UI
    /// </summary>
    internal class UIConfigurationPackagerPage : UserControl, IUIWizardInputPage, IUIWizardPage
    {
        private const string HubIntroductionTopic = "Hub_Introduction.html";

        private ConfigurationRequest m_Request;
        private bool m_NextEnabled;

        private IContainer components;
        private Label lblDestinationEmail;
        private CheckBox chkAllowFile;
        private CheckBox chkAllowEmail;
        private TextBox txtDestinationEmail;
        private ToolTip toolTipGenerator;
        private HelpProvider garvatecHelpProvider;
        private CheckBox chkAllowServer;
        private Label label1;
        private LinkLabel linkAllowServerWhatsThis;
        private Label label2;
        private Panel emailPanel;
        private Panel panel1;


        /// <summary>
        /// Constructor.
        /// </summary>
        public UIConfigurationPackagerPage()
        {
            InitializeComponent();

            FormTools.ApplyOSFont(this);

            //Register the help namespace so that help can be shown 
            FormTools.FixHelpProviderPath(garvatecHelpProvider);
        }

        /// <summary>
        /// Called by our wizard wrapper to give us the initial data to bind to.
        /// </summary>
        public void Initialize(object requestData)
        {
            // The 'as' cast leaves m_Request null for any other type. OnEnter and Store
            // dereference it, so Initialize must receive a ConfigurationRequest before the page is
            // shown.
            m_Request = (requestData as ConfigurationRequest);
        }

        /// <summary>
        /// The title for the input page, displayed in the navigation list on the left side of the UI wizard
        /// </summary>
        /// <returns>The display output for this page</returns>
        public string Title { get { return "How should session data be reported to you?"; } }

        /// <summary>
        /// The instructions to title on the actual input page itself.
        /// </summary>
        public string Instructions { get { return "Tell the Agent how you want to package session files collected on host computers so you can analyze them."; } }

        /// <summary>
        /// Gets invoked whenever this input page is displayed to the user
        /// </summary>
        public void OnEnter()
        {
            // Each Checked or Text assignment that changes a value raises its changed handler and
            // runs ValidateData. The explicit call below still covers the case where nothing
            // changed.
            chkAllowEmail.Checked = m_Request.Configuration.Packager.AllowEmail;
            chkAllowFile.Checked = m_Request.Configuration.Packager.AllowFile;
            chkAllowServer.Checked = m_Request.Configuration.Packager.AllowServer;
            txtDestinationEmail.Text = m_Request.Configuration.Packager.DestinationEmailAddress;

            //call ValidateData() so that color changes will take place based on initial values
            ValidateData();
        }

        /// <summary>
        /// Gets a value indicating whether the page data is valid and wizard navigation should be allowed to continue or not.
        /// </summary>
        public bool IsValid { get { return m_NextEnabled; } }

        /// <summary>
        /// Invoke this when the page is exited to update the information currently there.
        /// </summary>
        /// <param name="cancel">An action that may be canceled</param>
        public void Store(ref bool cancel)
        {
            // All four values are written back even when a box is unchecked, so a hidden e-mail
            // address is kept. cancel is never set, so leaving the page is never blocked here.
            m_Request.Configuration.Packager.AllowEmail = chkAllowEmail.Checked;
            m_Request.Configuration.Packager.AllowFile = chkAllowFile.Checked;
            m_Request.Configuration.Packager.AllowServer = chkAllowServer.Checked;
            m_Request.Configuration.Packager.DestinationEmailAddress = txtDestinationEmail.Text;
        }

        /// <summary>
        /// Raised whenever the underlying implementation has changed the value of IsValid.  Generally done so that we can automatically handle
        /// inputs being valid or not and changing the color of the background accordingly.
        /// </summary>
        public event EventHandler IsValidChanged;

        /// <summary>
        /// Called by implementations of this interface when IsValid has changed.
        /// </summary>
        protected void OnIsValidChanged()
        {
            if (IsValidChanged != null)
            {
                IsValidChanged(this, new EventArgs());
            }
        }

        /// <summary>
        /// The help file path comes from the HelpNamespace that the constructor registers through
        /// FixHelpProviderPath.
        /// </summary>
        private void ActionAllowServerWhatsThis()
        {
            Help.ShowHelp(this, garvatecHelpProvider.HelpNamespace, HelpNavigator.Topic, HubIntroductionTopic);
        }

        /// <summary>
        /// Validates the dialogs data and sets the next button accordingly
        /// </summary>
        private void ValidateData()
        {
            bool valid = true;

            // Only the e-mail option adds a requirement. The server and file boxes re-run
            // validation but never change the result.
            bool emailChecked = chkAllowEmail.Checked;

            if (emailChecked)
            {
                // The trimmed check also rejects whitespace-only input, e.g. "   ". Nothing else
                // about the address format is checked.
                if (string.IsNullOrEmpty(txtDestinationEmail.Text) || string.IsNullOrEmpty(txtDestinationEmail.Text.Trim()))
                {
                    valid = false;
                }
            }

            //safe to compare to visible, and only call if changed due to layout cost
            if (emailPanel.Visible != emailChecked)
            {
                //enable the destination type configuration panel
                emailPanel.Enabled = emailChecked;
                // Hiding the panel does not clear txtDestinationEmail, so the text comes back if
                // e-mail is checked again.
                emailPanel.Visible = emailChecked;
            }

            SetNextEnabled(valid);
        }

        /// <summary>
        /// Sets whether or not the next button should be enabled
        /// </summary>
        /// <param name="enabled">True if the next button should be enabled</param>
        private void SetNextEnabled(bool enabled)
        {
            //only set if changing since setting our value causes global updates
            if (enabled == m_NextEnabled)
            {
                // m_NextEnabled starts false, so a first result of false raises no IsValidChanged
                // event.
                return;
            }

            m_NextEnabled = enabled;
            OnIsValidChanged();
        }

        private void chkAllowFile_CheckedChanged(object sender, EventArgs e)
        {
            ValidateData();
        }

        private void chkAllowEmail_CheckedChanged(object sender, EventArgs e)
        {
            ValidateData();
        }

        private void chkAllowServer_CheckedChanged(object sender, EventArgs e)
        {
            ValidateData();
        }

        private void txtDestinationEmail_TextChanged(object sender, EventArgs e)
        {
            ValidateData();
        }

        private void linkAllowServerWhatsThis_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ActionAllowServerWhatsThis();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            this.lblDestinationEmail = new Label();
            this.chkAllowFile = new CheckBox();
            this.chkAllowEmail = new CheckBox();
            this.txtDestinationEmail = new TextBox();
            this.toolTipGenerator = new ToolTip(this.components);
            this.chkAllowServer = new CheckBox();
            this.garvatecHelpProvider = new HelpProvider();
            this.label1 = new Label();
            this.linkAllowServerWhatsThis = new LinkLabel();
            this.label2 = new Label();
            this.emailPanel = new Panel();
            this.panel1 = new Panel();
            this.emailPanel.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblDestinationEmail
            // 
            this.lblDestinationEmail.AutoSize = true;
            this.lblDestinationEmail.Location = new Point(0, 3);
            this.lblDestinationEmail.Name = "lblDestinationEmail";
            this.lblDestinationEmail.Size = new Size(91, 13);
            this.lblDestinationEmail.TabIndex = 2;
            this.lblDestinationEmail.Text = "Destination Email:";
            // 
            // chkAllowFile
            // 
            this.chkAllowFile.AutoSize = true;
            this.chkAllowFile.Location = new Point(3, 153);
            this.chkAllowFile.Name = "chkAllowFile";
            this.chkAllowFile.Size = new Size(239, 17);
            this.chkAllowFile.TabIndex = 0;
            this.chkAllowFile.Text = "Allow Sessions to be written to a package file";
            this.toolTipGenerator.SetToolTip(this.chkAllowFile, "When the packaging wizard is run the user will get options to write the package to a file or removable media.");
            this.chkAllowFile.UseVisualStyleBackColor = true;
            this.chkAllowFile.CheckedChanged += new EventHandler(this.chkAllowFile_CheckedChanged);
            // 
            // chkAllowEmail
            // 
            this.chkAllowEmail.AutoSize = true;
            this.chkAllowEmail.Location = new Point(3, 78);
            this.chkAllowEmail.Name = "chkAllowEmail";
            this.chkAllowEmail.Size = new Size(195, 17);
            this.chkAllowEmail.TabIndex = 1;
            this.chkAllowEmail.Text = "Allow Sessions to be Emailed to you";
            this.toolTipGenerator.SetToolTip(this.chkAllowEmail, "When the packaging wizard is run the user will get an option to send the package to an email address you specify.");
            this.chkAllowEmail.UseVisualStyleBackColor = true;
            this.chkAllowEmail.CheckedChanged += new EventHandler(this.chkAllowEmail_CheckedChanged);
            // 
            // txtDestinationEmail
            // 
            this.txtDestinationEmail.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.txtDestinationEmail.Location = new Point(110, 0);
            this.txtDestinationEmail.Name = "txtDestinationEmail";
            this.txtDestinationEmail.Size = new Size(245, 20);
            this.txtDestinationEmail.TabIndex = 3;
            this.toolTipGenerator.SetToolTip(this.txtDestinationEmail, "The email address to send packages to when the user elects to email the package");
            this.txtDestinationEmail.TextChanged += new EventHandler(this.txtDestinationEmail_TextChanged);
            // 
            // chkAllowServer
            // 
            this.chkAllowServer.AutoSize = true;
            this.chkAllowServer.Location = new Point(3, 3);
            this.chkAllowServer.Name = "chkAllowServer";
            this.chkAllowServer.Size = new Size(180, 17);
            this.chkAllowServer.TabIndex = 4;
            this.chkAllowServer.Text = "Send sessions to a Loupe Server";
            this.toolTipGenerator.SetToolTip(this.chkAllowServer, "When the packaging wizard is run the sessions will be automatically sent to the Server if it can be contacted.\r\n");
            this.chkAllowServer.UseVisualStyleBackColor = true;
            this.chkAllowServer.CheckedChanged += new EventHandler(this.chkAllowServer_CheckedChanged);
            // 
            // garvatecHelpProvider
            // 
            this.garvatecHelpProvider.HelpNamespace = "Garvatec.chm";
            // 
            // label1
            // 
            this.label1.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.label1.Location = new Point(0, 0);
            this.label1.Name = "label1";
            this.label1.Size = new Size(352, 32);
            this.label1.TabIndex = 5;
            this.label1.Text = "The Hub is the fastest, most secure way to exchange data.  If enabled, it will automatically be used whenever available.";
            // 
            // linkAllowServerWhatsThis
            // 
            this.linkAllowServerWhatsThis.ActiveLinkColor = Color.Black;
            this.linkAllowServerWhatsThis.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.linkAllowServerWhatsThis.AutoSize = true;
            this.linkAllowServerWhatsThis.Location = new Point(301, 4);
            this.linkAllowServerWhatsThis.Name = "linkAllowServerWhatsThis";
            this.linkAllowServerWhatsThis.Size = new Size(69, 13);
            this.linkAllowServerWhatsThis.TabIndex = 6;
            this.linkAllowServerWhatsThis.TabStop = true;
            this.linkAllowServerWhatsThis.Text = "What's This?";
            this.linkAllowServerWhatsThis.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkAllowServerWhatsThis_LinkClicked);
            // 
            // label2
            // 
            this.label2.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.label2.Location = new Point(19, 175);
            this.label2.Name = "label2";
            this.label2.Size = new Size(349, 57);
            this.label2.TabIndex = 7;
            this.label2.Text = "Sessions will be stored in a package that can be easily written to a file or removable media drive.  Enable this option to support systems that are disconnected from networks";
            // 
            // emailPanel
            // 
            this.emailPanel.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.emailPanel.Controls.Add(this.txtDestinationEmail);
            this.emailPanel.Controls.Add(this.lblDestinationEmail);
            this.emailPanel.Location = new Point(19, 101);
            this.emailPanel.Name = "emailPanel";
            this.emailPanel.Size = new Size(358, 23);
            this.emailPanel.TabIndex = 8;
            // 
            // panel1
            // 
            this.panel1.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.panel1.Controls.Add(this.label1);
            this.panel1.Location = new Point(19, 25);
            this.panel1.Margin = new Padding(0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(358, 43);
            this.panel1.TabIndex = 9;
            // 
            // UIConfigurationPackagerPage
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.emailPanel);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.linkAllowServerWhatsThis);
            this.Controls.Add(this.chkAllowServer);
            this.Controls.Add(this.chkAllowEmail);
            this.Controls.Add(this.chkAllowFile);
            this.Name = "UIConfigurationPackagerPage";
            this.Size = new Size(380, 232);
            this.emailPanel.ResumeLayout(false);
            this.emailPanel.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Explicit interface member that returns the control's Name,
        /// "UIConfigurationPackagerPage".
        /// </summary>
        string IUIWizardPage.Name { get { return this.Name; } }
    }
}
