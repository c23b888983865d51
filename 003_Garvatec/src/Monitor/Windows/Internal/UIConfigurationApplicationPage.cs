/*
 * Lets the user pick an application executable, project or configuration file and choose whether
 * to add, edit or remove the agent configuration for it, keeping both choices in a shared
 * ConfigurationRequest. Initialize must run before OnEnter, because OnEnter and every later step
 * read m_Request. OnEnter, the browse action and each radio button's CheckedChanged handler all
 * end in ValidateData. ValidateData enables the options that fit m_Request.AgentConfigured and
 * updates the page's validity through SetNextEnabled. Store writes the chosen operation and path
 * back into the request.
 */
using System;
using System.Windows.Forms;
using Garvatec.Windows.UI;

namespace Garvatec.Monitor.Windows.Internal
{
    internal partial class UIConfigurationApplicationPage : UserControl, IUIWizardInputPage, IUIWizardPage
    {
        /// <summary>
        /// Set only by Initialize through an "as" cast, so an argument of any other type leaves it
        /// null.
        /// </summary>
        private ConfigurationRequest m_Request;
        /// <summary>
        /// Holds the value behind IsValid. It starts false and is changed only by SetNextEnabled,
        /// so IsValidChanged fires only on a real change.
        /// </summary>
        private bool m_NextEnabled;

        public event EventHandler IsValidChanged;

        public UIConfigurationApplicationPage()
        {
            InitializeComponent();

            Garvatec.Windows.UI.FormTools.ApplyOSFont(this);

            // The operation choices stay hidden until ValidateData sees a non-empty path.
            // ValidateData only ever sets Visible to true, so once shown the panel stays visible.
            operationSelectionPanel.Visible = false;
        }

        public void Initialize(object requestData)
        {
            m_Request = requestData as ConfigurationRequest;
        }

        #region IUIWizardPage Members

        string IUIWizardPage.Name
        {
            get { return this.Name; }
        }

        public string Title
        {
            get { return "Select an Application"; }
        }

        public string Instructions
        {
            get { return "Identify the application executable or project you want to work with"; }
        }

        public void OnEnter()
        {
            // Checking a radio button here raises its CheckedChanged handler, which runs
            // ValidateData against whatever text the box holds at that moment. The explicit
            // ValidateData call after the path is loaded is what settles the page state.
            switch(m_Request.Operation)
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
                    // Any Operation value other than the three handled here is rejected.
                    throw new ArgumentOutOfRangeException();
            }
            
            txtApplicationExecutable.Text = m_Request.TargetFileNamePath;

            ValidateData();
        }
        #endregion

        #region IUIWizardInputPage Members

        public bool IsValid
        {
            get { return m_NextEnabled; }
        }

        /// <summary>
        /// If no radio button is checked, Operation keeps its previous value. The path is always
        /// copied, even when it is empty.
        /// </summary>
        public void Store()
        {
            //map our higher level selection choice to their appropriate enumeration value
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

            m_Request.TargetFileNamePath = txtApplicationExecutable.Text;
        }
        #endregion


        /// <summary>
        /// Passes an empty EventArgs and does nothing when no handler is attached.
        /// </summary>
        protected void OnIsValidChanged()
        {
            if (IsValidChanged != null)
            {
                IsValidChanged(this, new EventArgs());
            }
        }


        /// <summary>
        /// Validates the picked file in two stages. First the path is assigned to the request. Then
        /// the files the request exposes are checked for read-only flags, and the user may clear
        /// those flags. If a stage fails or the user declines, the text box is emptied so
        /// ValidateData disables Next.
        /// </summary>
        private void ActionApplicationBrowse()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "Select Application Executable, Project File, or Configuration File";
            dialog.Filter = AllowedFileExtensions;
            dialog.CheckFileExists = true;
            dialog.ReadOnlyChecked = false;

            //if we have an existing value, start the dialog in that directory to make it easy and intuitive
            if (!string.IsNullOrEmpty(txtApplicationExecutable.Text))
            {
                // Seeding FileName makes the dialog open at the current selection.
                dialog.FileName = txtApplicationExecutable.Text;
            }

            if (dialog.ShowDialog() == DialogResult.OK)
            {
                //try to read the resulting project information.
                //First level validation is that the file can be accessed and read
                try
                {
                    // If this assignment throws, the exception is logged as a warning and the text
                    // box keeps its previous value. The read-only checks below still run.
                    m_Request.TargetFileNamePath = dialog.FileName;
                    txtApplicationExecutable.Text = m_Request.TargetFileNamePath;
                }
                catch(Exception ex)
                {
                    Log.WriteMessage(LogMessageSeverity.Warning, LogWriteMode.Queued, 0, ex, null, "Unable to Load Configuration File",
                                     "While attempting to load the configuration file an exception was thrown:\r\n{0}", ex.Message);
                }
                
                // The config file is checked first, and the project files are scanned only when
                // the config file is not read-only. For example, a read-only config file triggers
                // the prompt without looking at any project file.
                bool anyReadOnly = false;
                bool prompt = false;

                //second level validation is that we aren't working with read-only files, especially if they're
                //IsolatedStorage files that might be in use by our application.
                if (m_Request.ConfigFile != null && m_Request.ConfigFile.Exists && m_Request.ConfigFile.IsReadOnly)
                {
                    anyReadOnly = true;
                }
                else
                {
                    foreach(System.IO.FileInfo projectFile in m_Request.ProjectFiles)
                    {
                        if (projectFile.IsReadOnly)
                        {
                            anyReadOnly = true;
                            break;
                        }
                    }
                }

                if (anyReadOnly)
                {
                    DialogResult promptResult = System.Windows.Forms.MessageBox.Show(
                    "One or more of the files that needs to be edited are read-only.\r\nWould you like to make them writeable so this application can be selected?",
                                                                                     "File are Read Only", System.Windows.Forms.MessageBoxButtons.YesNo,
                                                                                     MessageBoxIcon.Question,
                                                                                     System.Windows.Forms.MessageBoxDefaultButton.Button1);
                    // Declining clears only the text box. The request keeps the path assigned
                    // above.
                    if (promptResult == DialogResult.No)
                    {
                        prompt = true;
                    }
                    else
                    {
                        // On Yes, every project file has its read-only flag cleared, not only the
                        // read-only ones. Any failure is logged, reported to the user, and causes
                        // the field to be cleared.
                        try
                        {
                            if (m_Request.ConfigFile != null && m_Request.ConfigFile.Exists && m_Request.ConfigFile.IsReadOnly)
                            {
                                m_Request.ConfigFile.IsReadOnly = false;
                            }
                            foreach (System.IO.FileInfo projectFile in m_Request.ProjectFiles)
                            {
                                projectFile.IsReadOnly = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.WriteMessage(LogMessageSeverity.Warning, LogWriteMode.Queued, 0, ex, null, "Unable to Update Configuration File",
                                             "While attempting to mark the configuration file writable an exception was thrown:\r\n{0}", ex.Message);

                            System.Windows.Forms.MessageBox.Show("Unable to make the selected configuration data writable.\r\nMake sure you have sufficient access to the file to make changes.",
                                                                 "Unable To Update Application", System.Windows.Forms.MessageBoxButtons.OK);
                            prompt = true;
                        }
                    }
                }

                if (prompt)
                {
                    //if we still need to prompt, then clear the app field
                    txtApplicationExecutable.Text = string.Empty;
                }
            }


            // Runs even when the dialog was cancelled, so the status text and the Next state
            // always match the current text box.
            ValidateData();
        }

        /// <summary>
        /// Add is offered only when no agent is configured, and Edit and Remove only when one is.
        /// For example, with an agent configured and Add checked, Add becomes disabled, so
        /// isinvalid is set and Edit is checked instead. Because Add and Edit always have opposite
        /// enabled states, this fallback always finds an option. Next stays disabled only when the
        /// path is empty or nothing is checked yet.
        /// </summary>
        private void ValidateData()
        {
            bool enabled = true;
            if (string.IsNullOrEmpty(txtApplicationExecutable.Text))
            {
                enabled = false;
                lblStatus.Visible = false;
                lblApplicationStatus.Text = string.Empty;
            }
            else
            {
                operationSelectionPanel.Visible = true;
                lblStatus.Visible = true;
                // AgentConfigured is read from the request, whose TargetFileNamePath was set by
                // OnEnter's caller or by the browse action.
                lblApplicationStatus.Text = (m_Request.AgentConfigured ? "Existing Agent Configuration Detected"
                                                                       : "No Agent Configuation Detected");

                //Enable the different UI options based upon what is valid for the current target
                optAddConfiguration.Enabled = !m_Request.AgentConfigured;

                optEditConfiguration.Enabled = m_Request.AgentConfigured;

                optRemoveGarvatec.Enabled = m_Request.AgentConfigured;

                //if the selected option isn't valid anymore we need to clear it.
                bool isinvalid = false;
                if (optAddConfiguration.Checked && !optAddConfiguration.Enabled)
                {
                    isinvalid = true;
                }
                if(optEditConfiguration.Checked && !optEditConfiguration.Enabled)
                {
                    isinvalid = true;
                }

                if(optRemoveGarvatec.Checked && !optRemoveGarvatec.Enabled)
                {
                    isinvalid = true;
                }

                if(isinvalid)
                {
                    // Setting Checked here raises CheckedChanged, which runs ValidateData again
                    // before this call finishes. By then the nested call already sees a valid
                    // selection.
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

                //and now that we know we've got control and we know what should be valid go ahead and validate
                if (optAddConfiguration.Checked && optAddConfiguration.Enabled)
                {
                    //good selection
                }
                else if (optEditConfiguration.Checked && optEditConfiguration.Enabled)
                {
                    //good selection
                }
                else if (optRemoveGarvatec.Checked && optRemoveGarvatec.Enabled)
                {
                    //also good
                }
                else
                {
                    //we have one chosen, but the chosen one is invalid
                    enabled = false;
                }
            }

            SetNextEnabled(enabled);
        }

        /// <summary>
        /// Returning early on an unchanged value stops repeated validations from raising duplicate
        /// IsValidChanged events.
        /// </summary>
        private void SetNextEnabled(bool enabled)
        {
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

        /// <summary>
        /// CheckedChanged fires for both the button that gains the check and the one that loses it,
        /// so one click can run ValidateData twice. SetNextEnabled keeps that harmless.
        /// </summary>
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
