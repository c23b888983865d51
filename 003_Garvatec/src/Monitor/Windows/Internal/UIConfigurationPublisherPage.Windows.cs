/*
 * Lets the user choose how the Agent categorizes an application: either detect it automatically or
 * override the product and application values. Initialize must run before OnEnter or Store,
 * because both use m_Request without a null check. OnEnter copies the request's publisher values
 * into the controls. Every radio and text change then runs ValidateData, which enables the
 * override fields and passes the result to SetNextEnabled; the wizard hears about it only through
 * IsValidChanged. Store writes the controls back to the same request object.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Garvatec.Windows.UI;

namespace Garvatec.Monitor.Windows.Internal
{
    /// <summary>
    /// Provides a wizard page used for the input of the publisher configuration
    /// </summary>
    internal class UIConfigurationPublisherPage : UserControl, IUIWizardInputPage, IUIWizardPage
    {
        /// <summary>
        /// OnEnter picks between the plain and Web captions using IsWebApp; InitializeComponent
        /// uses the plain ones as the starting text.
        /// </summary>
        private const string AutoDetectCaption = "Automatically Determine Options (recommended)";
        private const string AutoDetectCaptionWeb = "Set at runtime in code (not recommended)";
        private const string OverrideCaption = "Override Product and Application Settings:";
        private const string OverrideCaptionWeb = "Product and Application Settings:";
        
        private ConfigurationRequest m_Request;
        /// <summary>
        /// Holds the last validation result. Because it starts false, the first ValidateData that
        /// finds the page valid raises IsValidChanged, and one that finds it invalid does not.
        /// </summary>
        private bool m_NextEnabled = false;

        private IContainer components;
        private Label lblProduct;
        private Panel appOptionsPanel;
        private TextBox txtProduct;
        private TextBox txtVersion;
        private Label lblVersion;
        private Label lblDescription;
        private TextBox txtApplicationDescription;
        private Label lblApplication;
        private TextBox txtApplication;
        private RadioButton optAutoDetectApplication;
        private RadioButton optOverrideApplication;
        private ToolTip toolTipGenerator;

        /// <summary>
        /// Raised when the enabled state of the Next button should be changed.
        /// </summary>
        public event EventHandler IsValidChanged;

        /// <summary>
        /// Creates a new UIConfigurationPublisherPage page.
        /// </summary>
        public UIConfigurationPublisherPage()
        {
            InitializeComponent();
            
            //Set the default font from the OS
            FormTools.ApplyOSFont(this);
        }

        /// <summary>
        /// Provides a copy of the request data to be used to read and store configuration data
        /// </summary>
        public void Initialize(object requestData)
        {
            // The as cast gives null for any other type, and OnEnter or Store would then throw a
            // NullReferenceException.
            m_Request = requestData as ConfigurationRequest;
        }

        /// <summary>
        /// The title to show on the wizard page.
        /// </summary>
        public string Title
        {
            get { return "How should the Agent categorize your application?"; }
        }

        /// <summary>
        /// The instructions to show on the wizard page.
        /// </summary>
        public string Instructions
        {
            get { return "This determines how different applications are grouped together for packaging and for display in the Analyst."; }
        }

        /// <summary>
        /// Called on Entry to show the data.  For an input page, this should always set the Next button to disabled.
        /// </summary>
        public void OnEnter()
        {
            //Format our options based on whether or not this is a web (Asp.Net) application (required field)
            m_Request.OverrideProductValues = m_Request.OverrideProductValues || m_Request.IsWebApp;

            // The line above ORs in IsWebApp, so a Web application always opens in override mode.
            // Checking one radio clears the other, since they share a parent, and each change runs
            // ValidateData.
            if (m_Request.OverrideProductValues)
            {
                optOverrideApplication.Checked = true;
            }
            else
            {
                optAutoDetectApplication.Checked = true;
            }

            optAutoDetectApplication.Text = m_Request.IsWebApp ? AutoDetectCaptionWeb : AutoDetectCaption;
            optOverrideApplication.Text = m_Request.IsWebApp ? OverrideCaptionWeb : OverrideCaption;

            //And pull the values to display
            PublisherConfiguration publisher = m_Request.Configuration.Publisher;

            txtProduct.Text = publisher.ProductName;
            txtApplication.Text = publisher.ApplicationName;
            // A null version becomes null text, which the TextBox shows as empty.
            txtVersion.Text = (publisher.ApplicationVersion == null ? null : publisher.ApplicationVersion.ToString());
            txtApplicationDescription.Text = publisher.ApplicationDescription;

            // Setting Text only raises TextChanged when the value changes, so this call makes sure
            // validation runs even if every field already held its value.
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
            // In auto-detect mode the publisher fields are left alone, so values stored earlier
            // stay in the configuration.
            m_Request.OverrideProductValues = optOverrideApplication.Checked;

            if (m_Request.OverrideProductValues)
            {
                //need to actually store the data.
                PublisherConfiguration publisher = m_Request.Configuration.Publisher;

                publisher.ProductName = txtProduct.Text;
                publisher.ApplicationName = txtApplication.Text;
                publisher.ApplicationDescription = txtApplicationDescription.Text;

                // An empty box clears the version, and text that does not parse also gives null.
                // For example, "1.2" gives Version 1.2, while "1" or "abc" makes the Version
                // constructor throw.
                if (string.IsNullOrEmpty(txtVersion.Text))
                {
                    publisher.ApplicationVersion = null;
                }
                else
                {
                    try
                    {
                        publisher.ApplicationVersion = new Version(txtVersion.Text);
                    }
                    catch
                    {
                        publisher.ApplicationVersion = null;
                    }
                }
            }

        }

        /// <summary>
        /// Raises the IsValidChanged event.
        /// </summary>
        protected void OnIsValidChanged()
        {
            if (IsValidChanged != null)
                IsValidChanged(this, new EventArgs());
        }

        private void ValidateData()
        {
            //now, determine if form is valid or not.
            bool nextEnabled = true;
            
            // Both radios start unchecked until OnEnter picks one, so Next stays blocked before
            // that. The non-short-circuit & gives the same result here because both operands are
            // plain bools.
            if (!optAutoDetectApplication.Checked & !optOverrideApplication.Checked)
            {
                nextEnabled = false;
            }
            else if (optOverrideApplication.Checked)
            {
                //if override is checked then we have to have one form element filled in.
                if (string.IsNullOrEmpty(txtProduct.Text) && string.IsNullOrEmpty(txtApplication.Text)
                    && string.IsNullOrEmpty(txtVersion.Text) && string.IsNullOrEmpty(txtApplicationDescription.Text))
                {
                    // Override mode needs at least one of the four fields filled in, so all blank
                    // blocks Next. Fields left empty are stored as empty text.
                    nextEnabled = false;
                }
                else if (!string.IsNullOrEmpty(txtVersion.Text))
                {
                    //if version specified, then it has to parse correctly
                    try
                    {
                        // The parsed value is discarded; only whether the constructor throws
                        // matters. For example, "2.0.1" passes, and "2" or "v2" clears
                        // nextEnabled.
                        System.Version test = new Version(txtVersion.Text);
                    }
                    catch
                    {
                        nextEnabled = false;
                    }
                }
            }

            //enable/disable controls based on checked value
            bool enableControls = optOverrideApplication.Checked;
            // Fields are enabled based on the override radio alone, whether or not the data is
            // valid, so the user can fix invalid input.
            lblApplication.Enabled = enableControls;
            txtApplication.Enabled = enableControls;
            lblDescription.Enabled = enableControls;
            txtApplicationDescription.Enabled = enableControls;
            lblProduct.Enabled = enableControls;
            txtProduct.Enabled = enableControls;
            lblVersion.Enabled = enableControls;
            txtVersion.Enabled = enableControls;

            // This is called after the controls are updated, so a wizard handler that reacts to
            // IsValidChanged sees the page in its final state.
            SetNextEnabled(nextEnabled);
        }

        private void SetNextEnabled(bool enabled)
        {
            //don't fire expensive event if value didn't change
            if (enabled == m_NextEnabled)
                return;

            //We will have been validated whether or not Next is allowed, so we can set this now for a shortcut when only navigating with valid data.
            m_NextEnabled = enabled;
            // The event carries no value; handlers read IsValid, which m_NextEnabled has already
            // updated.
            OnIsValidChanged();
        }

        /// <summary>
        /// All six change handlers do the same full revalidation, so the result never depends on
        /// which control changed.
        /// </summary>
        private void optAutoDetectApplication_CheckedChanged(System.Object sender, System.EventArgs e)
        {
            ValidateData();
        }

        private void optOverrideApplication_CheckedChanged(System.Object sender, System.EventArgs e)
        {
            ValidateData();
        }

        private void txtProduct_TextChanged(System.Object sender, System.EventArgs e)
        {
            ValidateData();
        }

        private void txtApplication_TextChanged(System.Object sender, System.EventArgs e)
        {
            ValidateData();
        }

        private void txtVersion_TextChanged(System.Object sender, System.EventArgs e)
        {
            ValidateData();
        }

        private void txtApplicationDescription_TextChanged(System.Object sender, System.EventArgs e)
        {
            ValidateData();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components owns the ToolTip, so disposing it releases the tooltip. The child
            // controls are released by base.Dispose.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The four override fields and their labels sit inside appOptionsPanel, while the two
        /// radios sit directly on the page so they act as one group. Layout is suspended on both
        /// containers until all controls are added.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.lblProduct = new Label();
            this.appOptionsPanel = new Panel();
            this.txtVersion = new TextBox();
            this.lblVersion = new Label();
            this.lblDescription = new Label();
            this.txtApplicationDescription = new TextBox();
            this.lblApplication = new Label();
            this.txtApplication = new TextBox();
            this.txtProduct = new TextBox();
            this.optAutoDetectApplication = new RadioButton();
            this.optOverrideApplication = new RadioButton();
            this.toolTipGenerator = new ToolTip(this.components);
            this.appOptionsPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblProduct
            // 
            this.lblProduct.AutoSize = true;
            this.lblProduct.Location = new Point(-3, 3);
            this.lblProduct.Name = "lblProduct";
            this.lblProduct.Size = new Size(47, 13);
            this.lblProduct.TabIndex = 0;
            this.lblProduct.Text = "Product:";
            // 
            // appOptionsPanel
            // 
            this.appOptionsPanel.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right)));
            this.appOptionsPanel.Controls.Add(this.txtVersion);
            this.appOptionsPanel.Controls.Add(this.lblVersion);
            this.appOptionsPanel.Controls.Add(this.lblDescription);
            this.appOptionsPanel.Controls.Add(this.txtApplicationDescription);
            this.appOptionsPanel.Controls.Add(this.lblApplication);
            this.appOptionsPanel.Controls.Add(this.txtApplication);
            this.appOptionsPanel.Controls.Add(this.txtProduct);
            this.appOptionsPanel.Controls.Add(this.lblProduct);
            this.appOptionsPanel.Location = new Point(23, 49);
            this.appOptionsPanel.Name = "appOptionsPanel";
            this.appOptionsPanel.Size = new Size(333, 153);
            this.appOptionsPanel.TabIndex = 1;
            // 
            // txtVersion
            // 
            this.txtVersion.Location = new Point(73, 52);
            this.txtVersion.Name = "txtVersion";
            this.txtVersion.Size = new Size(112, 20);
            this.txtVersion.TabIndex = 5;
            this.toolTipGenerator.SetToolTip(this.txtVersion, "Override the version number used for the application in the format X.X.X.X");
            this.txtVersion.TextChanged += new EventHandler(this.txtVersion_TextChanged);
            // 
            // lblVersion
            // 
            this.lblVersion.AutoSize = true;
            this.lblVersion.Location = new Point(-3, 55);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new Size(45, 13);
            this.lblVersion.TabIndex = 4;
            this.lblVersion.Text = "Version:";
            // 
            // lblDescription
            // 
            this.lblDescription.AutoSize = true;
            this.lblDescription.Location = new Point(-3, 81);
            this.lblDescription.Name = "lblDescription";
            this.lblDescription.Size = new Size(63, 13);
            this.lblDescription.TabIndex = 6;
            this.lblDescription.Text = "Description:";
            // 
            // txtApplicationDescription
            // 
            this.txtApplicationDescription.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right)));
            this.txtApplicationDescription.Location = new Point(73, 78);
            this.txtApplicationDescription.Multiline = true;
            this.txtApplicationDescription.Name = "txtApplicationDescription";
            this.txtApplicationDescription.Size = new Size(260, 76);
            this.txtApplicationDescription.TabIndex = 7;
            this.toolTipGenerator.SetToolTip(this.txtApplicationDescription, "Override the text description of the application");
            this.txtApplicationDescription.TextChanged += new EventHandler(this.txtApplicationDescription_TextChanged);
            // 
            // lblApplication
            // 
            this.lblApplication.AutoSize = true;
            this.lblApplication.Location = new Point(-3, 29);
            this.lblApplication.Name = "lblApplication";
            this.lblApplication.Size = new Size(62, 13);
            this.lblApplication.TabIndex = 2;
            this.lblApplication.Text = "Application:";
            // 
            // txtApplication
            // 
            this.txtApplication.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.txtApplication.Location = new Point(73, 26);
            this.txtApplication.Name = "txtApplication";
            this.txtApplication.Size = new Size(260, 20);
            this.txtApplication.TabIndex = 3;
            this.toolTipGenerator.SetToolTip(this.txtApplication, "Override the application name used for the application.");
            this.txtApplication.TextChanged += new EventHandler(this.txtApplication_TextChanged);
            // 
            // txtProduct
            // 
            this.txtProduct.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.txtProduct.Location = new Point(73, 0);
            this.txtProduct.Name = "txtProduct";
            this.txtProduct.Size = new Size(260, 20);
            this.txtProduct.TabIndex = 1;
            this.toolTipGenerator.SetToolTip(this.txtProduct, "Overrides the product name to use for the application.  Products can have multiple applications.");
            this.txtProduct.TextChanged += new EventHandler(this.txtProduct_TextChanged);
            // 
            // optAutoDetectApplication
            // 
            this.optAutoDetectApplication.AutoSize = true;
            this.optAutoDetectApplication.Location = new Point(3, 3);
            this.optAutoDetectApplication.Name = "optAutoDetectApplication";
            this.optAutoDetectApplication.Size = new Size(253, 17);
            this.optAutoDetectApplication.TabIndex = 0;
            this.optAutoDetectApplication.TabStop = true;
            this.optAutoDetectApplication.Text = AutoDetectCaption;
            this.toolTipGenerator.SetToolTip(this.optAutoDetectApplication, "When selected, the Agent will automatically determine the categorization information from the executing assembly.");
            this.optAutoDetectApplication.UseVisualStyleBackColor = true;
            this.optAutoDetectApplication.CheckedChanged += new EventHandler(this.optAutoDetectApplication_CheckedChanged);
            // 
            // optOverrideApplication
            // 
            this.optOverrideApplication.AutoSize = true;
            this.optOverrideApplication.Location = new Point(3, 26);
            this.optOverrideApplication.Name = "optOverrideApplication";
            this.optOverrideApplication.Size = new Size(225, 17);
            this.optOverrideApplication.TabIndex = 1;
            this.optOverrideApplication.TabStop = true;
            this.optOverrideApplication.Text = OverrideCaption;
            this.toolTipGenerator.SetToolTip(this.optOverrideApplication, "Select to specify one or more override values.  Empty values will be automatically calculated by the Agent.");
            this.optOverrideApplication.UseVisualStyleBackColor = true;
            this.optOverrideApplication.CheckedChanged += new EventHandler(this.optOverrideApplication_CheckedChanged);
            // 
            // UIConfigurationPublisherPage
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.optOverrideApplication);
            this.Controls.Add(this.optAutoDetectApplication);
            this.Controls.Add(this.appOptionsPanel);
            this.Name = "UIConfigurationPublisherPage";
            this.Size = new Size(359, 216);
            this.appOptionsPanel.ResumeLayout(false);
            this.appOptionsPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// This explicit interface member returns Control.Name, which InitializeComponent sets to
        /// "UIConfigurationPublisherPage".
        /// </summary>
        string IUIWizardPage.Name
        {
            get { return Name; }
        }
    }
}
