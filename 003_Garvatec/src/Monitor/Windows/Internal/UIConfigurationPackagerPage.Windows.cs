using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Garvatec.Windows.UI;

namespace Garvatec.Monitor.Windows.Internal
{
    /// <summary>
    /// Provides a wizard page used for the input of the package configuration
    /// </summary>
    internal class UIConfigurationPackagerPage : UserControl, IUIWizardInputPage, IUIWizardPage
    {
        private ConfigurationRequest m_Request;
        private bool m_NextEnabled = false;

        private IContainer components;
        private Label lblDestinationEmail;
        private CheckBox chkAllowFile;
        private CheckBox chkAllowEmail;
        private TextBox txtDestinationEmail;
        private ToolTip toolTipGenerator;
        private HelpProvider garvatecHelpProvider;

        /// <summary>
        /// Raised when the enabled state of the Next button should be changed.
        /// </summary>
        public event EventHandler IsValidChanged;

        /// <summary>
        /// Creates a new UIConfigurationPackagerPage page.
        /// </summary>
        public UIConfigurationPackagerPage()
        {
            InitializeComponent();
            
            //Set the default font from the OS
            FormTools.ApplyOSFont(this);
        }

        /// <summary>
        /// Provides a copy of the request data to be use to read and store the configuration data
        /// </summary>
        /// <param name="requestData"></param>
        public void Initialize(object requestData)
        {
            // A request of any other type leaves this null, and OnEnter and Store then throw a
            // NullReferenceException.
            m_Request = requestData as ConfigurationRequest;
        }

        /// <summary>
        /// The title to show on the wizard page.
        /// </summary>
        public string Title
        {
            get { return "How should session data be reported to you?"; }
        }

        /// <summary>
        /// The instructions to show on the wizard page.
        /// </summary>
        public string Instructions
        {
            get { return "Tell the Agent how you want to package session files collected on host computers so you can analyze them."; }
        }

        /// <summary>
        /// Called on Entry.  For an input page, this should always set the Next button to disabled.
        /// </summary>
        public void OnEnter()
        {
            // Setting Checked raises CheckedChanged, which validates against whatever the address
            // box holds at that moment. The final ValidateData call is what counts once all three
            // fields are loaded, and it also covers the case where no Checked value changed.
            chkAllowEmail.Checked = m_Request.Configuration.Packager.AllowEmail;
            chkAllowFile.Checked = m_Request.Configuration.Packager.AllowFile;
            txtDestinationEmail.Text = m_Request.Configuration.Packager.DestinationEmailAddress;
            ValidateData();
        }

        /// <summary>
        /// For use during OnEnter to disable the Next button until valid data is entered.  Wizard registers the event handler.
        /// </summary>
        public bool IsValid
        {
            get { return m_NextEnabled; }
        }

        /// <summary>
        /// Only allowed to be called if EnableNext returned true when Deactivate was called.
        /// </summary>
        public void Store()
        {
            // The address is saved even when email is unchecked, so an address typed earlier
            // survives the checkbox being turned off.
            m_Request.Configuration.Packager.AllowEmail = chkAllowEmail.Checked;
            m_Request.Configuration.Packager.AllowFile = chkAllowFile.Checked;
            m_Request.Configuration.Packager.DestinationEmailAddress = txtDestinationEmail.Text;
        }

        /// <summary>
        /// Raises the IsValidChanged event.
        /// </summary>
        protected void OnIsValidChanged()
        {
            // The handler list is read twice. This only holds if subscribers are added and removed
            // on the UI thread.
            if (IsValidChanged != null)
                IsValidChanged(this, new EventArgs());
        }

        private void ValidateData()
        {
            bool nextEnabled = true;

            // Email is the only option with a required value. File-only, or neither option
            // checked, still passes.
            if (chkAllowEmail.Checked && string.IsNullOrEmpty(txtDestinationEmail.Text))
                nextEnabled = false;

            SetNextEnabled(nextEnabled);

            // The address box follows the email checkbox. It stays disabled, but keeps its text,
            // while email is off.
            bool enableControls = chkAllowEmail.Checked;
            lblDestinationEmail.Enabled = enableControls;
            txtDestinationEmail.Enabled = enableControls;
        }

        private void SetNextEnabled(bool enabled)
        {
            //don't fire expensive event if value didn't change
            if (enabled == m_NextEnabled)
                return;

            //We will have been validated whether or not Next is allowed, so we can set this now for a shortcut when only navigating with valid data.
            m_NextEnabled = enabled;
            OnIsValidChanged();
        }

        /// <summary>
        /// Every input change goes through ValidateData, so the Next state and the enabled controls
        /// are recomputed from the whole page each time.
        /// </summary>
        private void chkAllowFile_CheckedChanged(System.Object sender, System.EventArgs e)
        {
            ValidateData();
        }

        private void chkAllowEmail_CheckedChanged(System.Object sender, System.EventArgs e)
        {
            ValidateData();
        }

        private void txtDestinationEmail_TextChanged(System.Object sender, System.EventArgs e)
        {
            ValidateData();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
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
            this.garvatecHelpProvider = new HelpProvider();
            this.SuspendLayout();
            // 
            // lblDestinationEmail
            // 
            this.lblDestinationEmail.AutoSize = true;
            this.lblDestinationEmail.Location = new Point(18, 52);
            this.lblDestinationEmail.Name = "lblDestinationEmail";
            this.lblDestinationEmail.Size = new Size(91, 13);
            this.lblDestinationEmail.TabIndex = 2;
            this.lblDestinationEmail.Text = "Destination Email:";
            // 
            // chkAllowFile
            // 
            this.chkAllowFile.AutoSize = true;
            this.chkAllowFile.Location = new Point(3, 3);
            this.chkAllowFile.Name = "chkAllowFile";
            this.chkAllowFile.Size = new Size(200, 17);
            this.chkAllowFile.TabIndex = 0;
            this.chkAllowFile.Text = "Allow Packages to be written to a file";
            this.toolTipGenerator.SetToolTip(this.chkAllowFile, "When the packaging wizard is run the user will get options to write the package to a file or removable media.");
            this.chkAllowFile.UseVisualStyleBackColor = true;
            this.chkAllowFile.CheckedChanged += new EventHandler(this.chkAllowFile_CheckedChanged);
            // 
            // chkAllowEmail
            // 
            this.chkAllowEmail.AutoSize = true;
            this.chkAllowEmail.Location = new Point(3, 26);
            this.chkAllowEmail.Name = "chkAllowEmail";
            this.chkAllowEmail.Size = new Size(169, 17);
            this.chkAllowEmail.TabIndex = 1;
            this.chkAllowEmail.Text = "Allow Packages to be Emailed";
            this.toolTipGenerator.SetToolTip(this.chkAllowEmail, "When the packaging wizard is run the user will get an option to send the package to an email address you specify.");
            this.chkAllowEmail.UseVisualStyleBackColor = true;
            this.chkAllowEmail.CheckedChanged += new EventHandler(this.chkAllowEmail_CheckedChanged);
            // 
            // txtDestinationEmail
            // 
            this.txtDestinationEmail.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.txtDestinationEmail.Location = new Point(125, 49);
            this.txtDestinationEmail.Name = "txtDestinationEmail";
            this.txtDestinationEmail.Size = new Size(245, 20);
            this.txtDestinationEmail.TabIndex = 3;
            this.toolTipGenerator.SetToolTip(this.txtDestinationEmail, "The email address to send packages to when the user elects to email the package");
            this.txtDestinationEmail.TextChanged += new EventHandler(this.txtDestinationEmail_TextChanged);
            // 
            // garvatecHelpProvider
            // 
            this.garvatecHelpProvider.HelpNamespace = "Garvatec.chm";
            // 
            // UIConfigurationPackagerPage
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.txtDestinationEmail);
            this.Controls.Add(this.chkAllowEmail);
            this.Controls.Add(this.chkAllowFile);
            this.Controls.Add(this.lblDestinationEmail);
            this.Name = "UIConfigurationPackagerPage";
            this.Size = new Size(380, 232);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        string IUIWizardPage.Name
        {
            get { return Name; }
        }
    }
}
