/*
 * Shows and applies the final step of the configuration wizard for the ConfigurationRequest handed
 * to Initialize, which must run before OnEnter, Instructions or Finish read it. OnEnter turns the
 * request's config file, project files, IsProject flag and Operation into a bulleted summary in
 * the read-only results box. Finish calls Execute on the request and turns the outcome into an
 * AsyncTaskResultEventArgs carrying user-facing text, so failures come back as a result rather
 * than an exception. IsValid is fixed at false and AutoClose at false, so the wizard stays open to
 * show the returned text.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Garvatec.Analyst.Data;
using Garvatec.Monitor;

namespace Garvatec.Windows.UI.Internal
{
    /// <summary>
    /// The Wizard Finish Page from which the user can see the configuration to be generated and export/save or run it immediately
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Class is essentially an automated configuration wizard, very complex by design")]
    internal partial class UIConfigurationFinishPage : UserControl, IUIWizardFinishPage
    {
        /// <summary>
        /// Set only by Initialize and read by Instructions, OnEnter and Finish.
        /// </summary>
        private ConfigurationRequest m_Request;

        public event EventHandler IsValidChanged;

        public UIConfigurationFinishPage()
        {
            InitializeComponent();
            FormTools.ApplyOSFont(this);
        }

        #region IUIWizardFinishPage Members

        public void Initialize(object requestData)
        {
            // The as-cast leaves the field null for any object that is not a ConfigurationRequest,
            // so callers must pass one.
            m_Request = requestData as ConfigurationRequest;
        }

        /// <summary>
        /// The title the user should see for this page of the wizard.
        /// </summary>
        public string Title
        {
            get
            {
                return "Applying Changes";
            }
        }

        /// <summary>
        /// The instructions the use should see for this page of the wizard.
        /// </summary>
        public string Instructions
        {
            get
            {
                // Only Add, Edit and Remove have text; any other Operation value throws
                // ArgumentOutOfRangeException.
                switch (m_Request.Operation)
                {
                    case ConfigurationOperation.Add:
                        return "Making the changes necessary to add the Loupe Agent to your application";
                    case ConfigurationOperation.Edit:
                        return "Making the changes you've requested to the Loupe Agent configuration of your application";
                    case ConfigurationOperation.Remove:
                        return "Removing the Loupe Agent from your application";
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        string IUIWizardPage.Name
        {
            get { return Name; }
        }

        public void OnEnter()
        {
            // Each bullet added below ends in CRLF so the multiline text box shows one item per
            // line.
            var summary = string.Empty;

            var configFile = m_Request.ConfigFile;
            // An existing file gets an update line; a null or missing file gets a create line,
            // except for Remove, which lists nothing because there is nothing to create.
            if (configFile != null && configFile.Exists)
            {
                summary += "* Config file will be updated\r\n";
            } else {
                if (m_Request.Operation != ConfigurationOperation.Remove)
                {
                    summary += "* New config file will be created\r\n";
                }
            }

            // One line per project file, worded by Operation; for example, an Add with two project
            // files yields two "will reference" lines.
            foreach (FileInfo fileInfo in m_Request.ProjectFiles)
            {
                //if we're deleteing the agent, just say so
                if (m_Request.Operation == ConfigurationOperation.Remove)
                {
                    summary += "* " + fileInfo.Name + " will no longer reference Garvatec.Agent.dll\r\n";
                } else {
                    summary += "* " + fileInfo.Name + " will reference Garvatec.Agent.dll\r\n";
                }
            }

            // The copy or removal line for the agent appears only when the request is not a
            // project.
            if (!m_Request.IsProject)
            {
                if (m_Request.Operation == ConfigurationOperation.Remove)
                {
                    summary += "* Louipe Agent will be removed from application directory\r\n";
                } else {
                    summary += "* Loupe Agent will be copied to application directory\r\n";
                }
            }

            txtResults.Text = summary;
        }

        public bool IsValid
        {
            get 
            { 
                //not an input page. Never valid
                return false;
            }
        }

        public AsyncTaskResultEventArgs Finish()
        {
            // Any exception from Execute or from building the text is caught below and returned as
            // an Error result.
            try {
		
                //execute the request
                m_Request.Execute();

                string results;
                // The message is chosen from four cases by Operation and IsProject; Edit takes the
                // same text as Add.
                if (m_Request.Operation == ConfigurationOperation.Remove)
                {
                    results = m_Request.IsProject
                                  ? "The Loupe Agent has been removed from your project, just rebuild the project to have the changes take effect.\r\n\r\n"
                                  : "The Loupe Agent has been removed from your application.\r\n\r\n";

                } else {
                    results = m_Request.IsProject
                                  ? "Your project is now configured to use Loupe, just rebuild the project to have the changes take effect.\r\n\r\nA reference has been added to the Loupe Agent so you can take advantage of the native Loupe API.\r\n\r\n"
                                  : "Your Application is now configured to use Loupe.\r\n\r\n";

                    // This note about applications with no built-in logging is appended only for
                    // Add and Edit, not for Remove.
                    results += "If you don't see any information in Loupe Desktop for this application after running it, it probably has no built-in logging capabilities that could activate Loupe and will need to be modified to produce any information. Consult Loupe Help for more information.";
                }

                // The success log records the exact text returned to the user.
                Log.Write(LogMessageSeverity.Verbose, "Loupe.Configuration Wizard", "Succesfully completed configuration change wizard", "Wizard finished successfully, the following instructions are being returned to the user:\r\n{0}", results);
                return new AsyncTaskResultEventArgs(AsyncTaskResult.Success, results);
		    } catch (Exception ex) {
                Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, "Loupe.Configuration Wizard", "Unable to complete configuration change wizard", "An exception prevented the configuration wizard from changing so an error will be reported to the user.\r\nError: {0}", ex.Message);
                // Only the top-level exception message goes into the text, formatted with the
                // current culture; the full exception travels with the result.
                var errorMessage = String.Format(CultureInfo.CurrentCulture, "Unable to complete configuration changes\r\nError: {0}", ex.Message);
                return new AsyncTaskResultEventArgs(AsyncTaskResult.Error, errorMessage, ex);
            }
        }

        public bool AutoClose
        {
            get
            {
                return false; //we need to keep the wizard visible even when finished because we're displaying the final results
            }
        }

        #endregion
    }
}
