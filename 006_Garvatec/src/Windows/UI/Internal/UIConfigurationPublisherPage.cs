/*
 * Lets the user either have the Agent work out product and application identity on its own or
 * override product, application, version and description. Initialize stores the
 * ConfigurationRequest, and Title, OnEnter and Store all dereference it, so it must be called
 * first. OnEnter copies the request's publisher values into the controls and validates them. After
 * that, every radio or text change reruns ValidateData, which enables the override fields and
 * updates IsValid through SetNextEnabled. Store writes the controls back into the request only
 * when override is selected.
 */
namespace Garvatec.Windows.UI.Internal
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    using Garvatec.Monitor;

    /// <summary>
    /// The interface for configuring information that the currently published application identifies itself to the
    /// collected data as.
    /// </summary>
    internal class UIConfigurationPublisherPage : UserControl, IUIWizardInputPage, IUIWizardPage
    {
        /// <summary>
        /// OnEnter assigns these captions to the two radio buttons, choosing the web variants when
        /// the request is a web app.
        /// </summary>
        private const string AutoDetectCaption = "Automatically Determine Options (recommended)";
        private const string AutoDetectCaptionWeb = "Set at runtime in code (not recommended for web sites)";
        private const string OverrideCaption = "Override Product and Application Settings:";
        private const string OverrideCaptionWeb = "Product and Application Settings:";
        /// <summary>
        /// Applied by txtVersion_Validating when the version text does not parse. ValidateData and
        /// a later successful Validating reset it to the window color.
        /// </summary>
        protected readonly Color InvalidDataColor = Color.LightPink;
        
        
        /// <summary>
        /// The as-cast in Initialize leaves this null when the argument is not a
        /// ConfigurationRequest.
        /// </summary>
        private ConfigurationRequest m_Request;
        /// <summary>
        /// Starts false, so IsValid is false until ValidateData first finds the data valid. Because
        /// SetNextEnabled ignores unchanged values, an initial result of false raises no
        /// IsValidChanged.
        /// </summary>
        private bool m_NextEnabled;

        /// <summary>
        /// Owns the tooltip component and is disposed in Dispose.
        /// </summary>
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
        /// Constructor
        /// </summary>
        public UIConfigurationPublisherPage()
        {
            InitializeComponent();

            FormTools.ApplyOSFont(this);
        }

        /// <summary>
        /// Called by our wizard wrapper to give us the initial data to bind to.
        /// </summary>
        public void Initialize(object requestData)
        {
            m_Request = requestData as ConfigurationRequest;
        }

        /// <summary>
        /// The title for the input page, displayed in the navigation list on the left side of the UI wizard
        /// </summary>
        /// <returns>The display output for this page</returns>
        public string Title { get { return "How should the Agent categorize your " + (m_Request.IsWebApp ? "Web Site" : "Application") + "?"; } }

        /// <summary>
        /// The instructions to title on the actual input page itself.
        /// </summary>
        public string Instructions { get { return "This determines how different applications are grouped together for packaging and for display in the Analyst."; } }

        /// <summary>
        /// Gets invoked whenever this input page is displayed to the user.
        /// </summary>
        public void OnEnter()
        {
            // For web apps the flag is forced true and stays true on later visits. Store resets it
            // from the radio button.
            m_Request.OverrideProductValues = m_Request.OverrideProductValues || m_Request.IsWebApp;   //always overwrite product values if its a web app. bug 20722

            // Checking a radio fires CheckedChanged and so ValidateData while the text boxes still
            // hold their previous contents. The ValidateData call at the end of OnEnter re-checks
            // after the fields are loaded.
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

            PublisherConfiguration configuration = m_Request.Configuration.Publisher;
            txtProduct.Text = configuration.ProductName;
            txtApplication.Text= configuration.ApplicationName;
            // A null version leaves the text box empty, which validation treats as acceptable.
            txtVersion.Text = (configuration.ApplicationVersion == null) ? null : configuration.ApplicationVersion.ToString();
            txtApplicationDescription.Text = configuration.ApplicationDescription;
            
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
            // With auto-detect selected, only this flag changes and the stored publisher values
            // stay as they were.
            m_Request.OverrideProductValues = optOverrideApplication.Checked;
            
            if (m_Request.OverrideProductValues)
            {
                PublisherConfiguration configuration = m_Request.Configuration.Publisher;
                configuration.ProductName = txtProduct.Text;
                configuration.ApplicationName = txtApplication.Text;
                configuration.ApplicationDescription = txtApplicationDescription.Text;

                //Parse the text for the version at the last second and deal with failures.
                if (String.IsNullOrEmpty(txtVersion.Text))
                {
                    configuration.ApplicationVersion = null;
                }
                else
                {
                    try
                    {
                        configuration.ApplicationVersion = new Version(txtVersion.Text);
                    }
                    catch
                    {
                        configuration.ApplicationVersion = null;
                    }
                }
            }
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
        /// Validates the dialogs data and sets the next button accordingly
        /// </summary>
        private void ValidateData()
        {
            bool valid = true;

            // Neither radio is checked before OnEnter runs, since InitializeComponent checks
            // neither.
            if (!(optAutoDetectApplication.Checked || optOverrideApplication.Checked))
            {
                valid = false;
            }
            else if (optOverrideApplication.Checked)
            {
                //we require SOMETHING, anything in fact, before we'll even attempt to provide supplementary configuration
                if (String.IsNullOrEmpty(txtProduct.Text) && String.IsNullOrEmpty(txtApplication.Text) && String.IsNullOrEmpty(txtVersion.Text) && 
                    String.IsNullOrEmpty(txtApplicationDescription.Text))
                {
                    //nothing has been provided, unless something is there we flunk at least one of these
                    valid = false;
                }
                else
                {
                    //Parse the text for the version, we can't save if it's bad.
                    Version version;
                    // Once any field has content, validity depends only on the version. For
                    // example, product "X" with an empty version is valid, while "1.x" is not. The
                    // pink background is only set by txtVersion_Validating; this branch only
                    // clears it.
                    valid = TryParseVersion(txtVersion.Text, out version);
                    if (valid)
                    {
                        txtVersion.BackColor = SystemColors.Window;
                    }
                }
            }

            // These fields are disabled under auto-detect but keep their text. They still count
            // toward the emptiness check above only when override is selected.
            lblApplication.Enabled = optOverrideApplication.Checked;
            txtApplication.Enabled = optOverrideApplication.Checked;
            lblDescription.Enabled = optOverrideApplication.Checked;
            txtApplicationDescription.Enabled = optOverrideApplication.Checked;
            lblProduct.Enabled = optOverrideApplication.Checked;
            txtProduct.Enabled = optOverrideApplication.Checked;
            lblVersion.Enabled = optOverrideApplication.Checked;
            txtVersion.Enabled = optOverrideApplication.Checked;

            // Runs on every change, but IsValidChanged is raised only when the result actually
            // flips.
            SetNextEnabled(valid);
        }

        /// <summary>
        /// Sets whether or not the next button should be enabled
        /// </summary>
        /// <param name="enabled"></param>
        private void SetNextEnabled(bool enabled)
        {
            //only set if changing since setting our value causes global updates
            if (enabled == m_NextEnabled)
            {
                return;
            }

            // The field is updated before the event is raised, so handlers reading IsValid see the
            // new value.
            m_NextEnabled = enabled;
            OnIsValidChanged();
        }

        private void optAutoDetectApplication_CheckedChanged(object sender, EventArgs e)
        {
            ValidateData();
        }

        private void optOverrideApplication_CheckedChanged(object sender, EventArgs e)
        {
            ValidateData();
        }

        private void txtProduct_TextChanged(object sender, EventArgs e)
        {
            ValidateData();
        }

        private void txtApplication_TextChanged(object sender, EventArgs e)
        {
            ValidateData();
        }

        private void txtVersion_TextChanged(object sender, EventArgs e)
        {
            ValidateData();
        }

        private void txtApplicationDescription_TextChanged(object sender, EventArgs e)
        {
            ValidateData();
        }

        /// <summary>
        /// Runs when focus leaves the version box. Setting Cancel keeps focus there until the text
        /// parses or is cleared.
        /// </summary>
        private void txtVersion_Validating(object sender, CancelEventArgs e)
        {
            Version version;
            bool isValid = TryParseVersion(txtVersion.Text, out version);
            if (isValid)
            {
                txtVersion.BackColor = SystemColors.Window;
                return;
            }

            e.Cancel = true;
            txtVersion.BackColor = InvalidDataColor;
        }

        /// <summary>
        /// Empty or whitespace-only text counts as valid and yields a null version. Any other text
        /// is trimmed and passed to the Version constructor, and any exception means invalid. For
        /// example, " 2.1 " gives 2.1 and true, while "2" throws because Version needs at least
        /// major and minor, so the method returns false.
        /// </summary>
        private static bool TryParseVersion(string versionText, out Version version)
        {
            if (String.IsNullOrEmpty(versionText))
            {
                version = null;
                return true;
            }

            string trimmedVersion = versionText.Trim();
            if (String.IsNullOrEmpty(trimmedVersion))
            {
                version = null;
                return true;
            }

            bool isValid = true;

            try
            {
                version = new Version(trimmedVersion);
            }
            catch 
            {
                isValid = false;
                version = null;
            }

            return isValid;
        }
    // End TryParseVersion method

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Only the designer container's components are released here; the child controls are
            // disposed by the base UserControl.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and lays out the controls and wires each CheckedChanged, TextChanged and
        /// Validating handler to its method. The radios are left unchecked until OnEnter.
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
            this.toolTipGenerator.SetToolTip(this.txtVersion, "Override the version number used for the application in the format X.X.X.X, numbers only.");
            this.txtVersion.TextChanged += new EventHandler(this.txtVersion_TextChanged);
            this.txtVersion.Validating += new CancelEventHandler(this.txtVersion_Validating);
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
            this.txtApplicationDescription.Size = new Size(260, 72);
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
            this.optAutoDetectApplication.Text = "Automatically Determine Options (recommended)";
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
            this.optOverrideApplication.Text = "Override Product and Application Settings:";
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
        /// Satisfies the wizard interface with the control's Name, which InitializeComponent sets
        /// to "UIConfigurationPublisherPage".
        /// </summary>
        string IUIWizardPage.Name { get { return this.Name; } }
    }
}
