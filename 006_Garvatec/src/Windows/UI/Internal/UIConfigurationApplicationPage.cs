using System;
using System.IO;
using System.Windows.Forms;
using Garvatec.Analyst.Data;
using Garvatec.Monitor;

namespace Garvatec.Windows.UI.Internal
{
    /// <summary>
    /// UI Page Control for selecting the target application, web site, or Visual Studio Project to Add, Edit, or Remove
    ///  the Garvatec configuration
    /// </summary>
    internal partial class UIConfigurationApplicationPage : UserControl, IUIWizardInputPage
    {
        /// <summary>
        /// Each filter entry is a label and its patterns separated by '|', with ';' between
        /// patterns, giving three file types in the dialog.
        /// </summary>
        private const string AllowedFileExtensions = "Visual Studio Project|*.csproj;*.vbproj|" +
                                                     "Application|*.exe;*.config|" +
                                                     "All Files|*.*";
        private const string WebAppFileLabel = "Web site:";
        private const string ApplicationFileLabel = "Application:";

        /// <summary>
        /// Each operation label is joined with WebAppLabel or NormalAppLabel, e.g.
        /// AddConfigurationLabel + WebAppLabel gives "Add the Loupe Agent to this web site", so the
        /// trailing spaces are needed.
        /// </summary>
        private const string AddConfigurationLabel = "Add the Loupe Agent to ";
        private const string EditConfigurationLabel = "Edit the Loupe Agent configuration for ";
        private const string RemoveConfigurationLabel = "Remove the Loupe Agent from ";
        private const string WebAppLabel = "this web site";
        private const string NormalAppLabel = "this application";

        private ConfigurationRequest m_Request;
        private bool m_NextEnabled;


        public UIConfigurationApplicationPage()
        {
            InitializeComponent();
            FormTools.ApplyOSFont(this);
            // The operation choices stay hidden until a path is present; ValidateData shows the
            // panel but never hides it again.
            operationSelectionPanel.Visible = false;
        }

        #region Used by IUIWizardInputPage
        
        /// <summary>
        /// Initializes the wizard's input page
        /// </summary>
        public void Initialize(object requestData)
        {
            // Anything other than a ConfigurationRequest leaves m_Request null, and OnEnter and
            // Store dereference it without a check.
            m_Request = requestData as ConfigurationRequest;
        }

        /// <summary>
        /// The title of the current wizard page.  This will be shown to the user.  It is usually
        /// a short description with a bit of detail.
        /// </summary>
        public string Title { get { return "Select an Application or Web Site"; } }


        /// <summary>
        /// The instructions for the current wizard page.  This will be shown to the user.  It's
        /// usually a means of providing a bit of help for this step of the wizard.
        /// </summary>
        public string Instructions { get { return "Identify the application executable, web site, or Visual Studio project you want to work with."; } }

        /// <summary>
        /// Called by the Wizard when this page has just been shown for input.
        /// </summary>
        public void OnEnter()
        {
            // Checking a radio raises CheckedChanged, which runs ValidateData against the old text
            // box contents; the explicit ValidateData call below repeats it after the path is
            // loaded. Any other operation value throws.
            switch (m_Request.Operation)
            {
                case ConfigurationOperation.Add:
                    optAddConfiguration.Checked = true;
                    break;
                case ConfigurationOperation.Edit:
                    optEditConfiguration.Checked = true;
                    break;
                case ConfigurationOperation.Remove:
                    optRemoveGarvatec.Checked = true;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            txtApplicationExecutable.Text = m_Request.TargetFileNamePath;

            ValidateData();
        }

        /// <summary>
        /// Whether the data on this page is valid.
        /// </summary>
        public Boolean IsValid { get { return m_NextEnabled; } }

        /// <summary>
        /// The event that fires when the IsValid property changes
        /// </summary>
        public event EventHandler IsValidChanged;

        /// <summary>
        /// Called by the Wizard when this page is about to be exited and input should be held
        /// </summary>
        public void Store(ref bool cancel)
        {
            // If no radio is checked, Operation keeps its previous value. cancel is never set, so
            // leaving this page is not blocked here.
            if (optAddConfiguration.Checked)
            {
                m_Request.Operation = ConfigurationOperation.Add;
            }
            else if (optEditConfiguration.Checked)
            {
                m_Request.Operation = ConfigurationOperation.Edit;
            }
            else if (optRemoveGarvatec.Checked)
            {
                m_Request.Operation = ConfigurationOperation.Remove;
            }

            // After a declined read-only prompt the text box is empty, so this writes an empty
            // path back over the file chosen in the dialog.
            m_Request.TargetFileNamePath = txtApplicationExecutable.Text;
        }
        #endregion

        string IUIWizardPage.Name { get { return Name; } }

        /// <summary>
        /// Raises the value changed event.
        /// </summary>
        protected void OnIsValidChanged()
        {
            EventHandler handler = IsValidChanged;
            if (handler != null)
            {
                handler(this, new EventArgs());
            }
        }

        private void ActionApplicationBrowse()
        {
            OpenFileDialog openFile = new OpenFileDialog();

            openFile.Title = "Select Application, Visual Studio Project, or Configuration File";
            openFile.Filter = AllowedFileExtensions;
            openFile.CheckFileExists = true;
            // CheckFileExists makes the dialog reject names that do not exist before OK is
            // returned.
            openFile.ReadOnlyChecked = false;

            if (!string.IsNullOrEmpty(txtApplicationExecutable.Text))
            {
                openFile.FileName = txtApplicationExecutable.Text;
            }

            if (openFile.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    // The path is set on the request first and the text box is filled from the
                    // request's value, so the box shows what the request holds. If this throws,
                    // the warning is logged and the read-only checks below still run against
                    // whatever state the request has.
                    m_Request.TargetFileNamePath = openFile.FileName;
                    txtApplicationExecutable.Text = m_Request.TargetFileNamePath;
                }
                catch (Exception ex)
                {
                    Monitor.Log.WriteMessage(LogMessageSeverity.Warning, LogWriteMode.Queued, 0, ex, null, "Unable to Load Configuration File", "While attempting to load the configuration file an exception was thrown:\r\n{0}", new object[] { ex.Message });
                }

                // The config file is checked first; project files are scanned only when it is
                // missing or writable, since one read-only file is enough to prompt.
                bool makeWritable = false;
                bool cancel = false;

                //Make sure the file and its associated configs file are writable, prompt if they aren't...
                if (m_Request.ConfigFile != null && m_Request.ConfigFile.Exists && m_Request.ConfigFile.IsReadOnly)
                {
                    makeWritable = true;
                }
                else
                {
                    foreach (FileInfo projectFile in m_Request.ProjectFiles)
                    {
                        if (projectFile.IsReadOnly)
                        {
                            makeWritable = true;
                            break;
                        }
                    }
                }

                if (makeWritable)
                {

                    DialogResult response = MessageBox.Show("One or more of the files that needs to be edited are read-only.\r\nWould you like to make them writeable so this application can be selected?", "File are Read Only", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);

                    if (response == DialogResult.No)
                    {
                        cancel = true;
                    }
                    else
                    {
                        try
                        {
                            //Update the files accordingly
                            if (m_Request.ConfigFile != null && m_Request.ConfigFile.Exists && m_Request.ConfigFile.IsReadOnly)
                            {
                                m_Request.ConfigFile.IsReadOnly = false;
                            }
                            // Every project file is cleared, not only the read-only ones, while
                            // the config file is touched only if it exists. A failure partway
                            // leaves the earlier files already writable.
                            foreach (FileInfo projectFile in m_Request.ProjectFiles)
                            {
                                projectFile.IsReadOnly = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            Monitor.Log.WriteMessage(LogMessageSeverity.Warning, LogWriteMode.Queued, 0, ex, null, "Unable to Update Configuration File", "While attempting to mark the configuration file writable an exception was thrown:\r\n{0}", new object[] { ex.Message });

                            MessageBox.Show("Unable to make the selected configuration data writable.\r\nMake sure you have sufficient access to the file to make changes.", "Unable To Update Application", MessageBoxButtons.OK);
                            cancel = true;
                        }
                    }
                }

                //If they clicked no somewhere above, do not add to the textbox.
                if (cancel)
                {
                    // An empty box makes ValidateData disable Next.
                    txtApplicationExecutable.Text = string.Empty;
                }
                else
                {
                    //Change the UI based on whether it's a web site
                    if (m_Request.IsWebApp)
                    {
                        lblFile.Text = WebAppFileLabel;
                        optAddConfiguration.Text = AddConfigurationLabel + WebAppLabel;
                        optEditConfiguration.Text = EditConfigurationLabel + WebAppLabel;
                        optRemoveGarvatec.Text = RemoveConfigurationLabel + WebAppLabel;
                    }
                    else
                    {
                        lblFile.Text = ApplicationFileLabel;
                        optAddConfiguration.Text = AddConfigurationLabel + NormalAppLabel;
                        optEditConfiguration.Text = EditConfigurationLabel + NormalAppLabel;
                        optRemoveGarvatec.Text = RemoveConfigurationLabel + NormalAppLabel;
                    }
                }
            }

            // Runs even when the dialog was cancelled, so Next always reflects the current text
            // box.
            ValidateData();
        }


        private void ValidateData()
        {
            bool dataValid = true;

            //Validate the File and its status...
            if (string.IsNullOrEmpty(txtApplicationExecutable.Text))
            {
                dataValid = false;
                lblStatus.Visible = false;
                lblApplicationStatus.Text = string.Empty;
            }
            else
            {
                //There's something there, show our configuration info.
                operationSelectionPanel.Visible = true;
                
                lblStatus.Visible = true;
                // AgentConfigured decides the choices: Add only when no agent is configured, Edit
                // and Remove only when one is.
                lblApplicationStatus.Text = m_Request.AgentConfigured ? "Existing Agent Configuration Detected" : "No Agent Configuation Detected";

                //Set the Enabled value appropriate
                optAddConfiguration.Enabled = !m_Request.AgentConfigured;
                optEditConfiguration.Enabled = m_Request.AgentConfigured;
                optRemoveGarvatec.Enabled = m_Request.AgentConfigured;

                //If the check value is now incompatible, set it to something else...
                bool checkedChangedRadio = false;
                // && binds tighter than ||, so this is true when any checked radio has just been
                // disabled.
                if (optAddConfiguration.Checked && !optAddConfiguration.Enabled || optEditConfiguration.Checked && !optEditConfiguration.Enabled || optRemoveGarvatec.Checked && !optRemoveGarvatec.Enabled)
                {
                    checkedChangedRadio = true;
                }

                if (checkedChangedRadio)
                {
                    // Fallback order is Add, Edit, Remove. Setting Checked raises CheckedChanged,
                    // which re-enters ValidateData; that nested pass finds a consistent selection
                    // and changes nothing further.
                    if (optAddConfiguration.Enabled)
                    {
                        optAddConfiguration.Checked = true;
                    }
                    else if (optEditConfiguration.Enabled)
                    {
                        optEditConfiguration.Checked = true;
                    }
                    else if (optRemoveGarvatec.Enabled)
                    {
                        optRemoveGarvatec.Checked = true;
                    }
                }

                //At this point at least one enabled radio should be checked.  If none are, that's a data problem...
                if (!(optAddConfiguration.Checked && optAddConfiguration.Enabled) && !(optEditConfiguration.Checked && optEditConfiguration.Enabled) && !(optRemoveGarvatec.Checked && optRemoveGarvatec.Enabled))
                {
                    // Next stays disabled when no enabled radio is checked.
                    dataValid = false;
                }
            }

            //And finally, set the call once for next...
            SetNextEnabled(dataValid);
        }

        private void SetNextEnabled(bool enabled)
        {
            // IsValidChanged fires only on an actual change; m_NextEnabled starts false, so an
            // initial false result raises nothing.
            if (enabled == m_NextEnabled)
            {
                return;
            }

            m_NextEnabled = enabled;
            OnIsValidChanged();
        }


        private void btnApplicationBrowse_Click(object sender, EventArgs e)
        {
            ActionApplicationBrowse();
        }

        private void optAddConfiguration_CheckedChanged(object sender, EventArgs e)
        {
            ValidateData();
        }

        private void optEditConfiguration_CheckedChanged(object sender, EventArgs e)
        {
            ValidateData();
        }

        private void optRemoveGarvatec_CheckedChanged(object sender, EventArgs e)
        {
            ValidateData();
        }

    }
}
