/*
 * Final wizard page that previews and then applies a ConfigurationRequest. Initialize stores the
 * request that every other member reads, so it must be called with a ConfigurationRequest before
 * Instructions, OnEnter or Finish is used. OnEnter turns the request's operation, config file,
 * project files and IsProject flag into a bulleted summary of the pending changes. Finish runs the
 * request and reports both success and failure as an AsyncTaskResultEventArgs rather than letting
 * an exception escape.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Garvatec.Windows.UI;

namespace Garvatec.Monitor.Windows.Internal
{
    /// <summary>
    /// The typical last page in a wizard (although this wizard has two of them)
    /// </summary>
    internal partial class UIConfigurationFinishPage : UserControl, IUIWizardFinishPage
    {
        private ConfigurationRequest m_Request;

        #region Construction

        /// <summary>
        /// Create and configure this instance
        /// </summary>
        public UIConfigurationFinishPage()
        {
            InitializeComponent();
            FormTools.ApplyOSFont(this);
        }

        #endregion

        #region IUIWizardFinishPage implementation

        public void Initialize(object requestData)
        {
            // The as-cast yields null for any other argument type, so every later member that
            // reads m_Request depends on the caller passing a ConfigurationRequest here.
            m_Request = requestData as ConfigurationRequest;
        }

        public string Title
        {
            get { return "Applying Changes"; }
        }

        public string Instructions
        {
            get
            {
                // Each of the three known operations maps to its own sentence; any other value
                // reaches the default branch and throws.
                switch (m_Request.Operation)
                {
                    case ConfigurationOperation.Add:
                        return "Making the changes necessary to add the Garvatec Agent to your application";
                    case ConfigurationOperation.Edit:
                        return "Making the changes you've requested to the Garvatec Agent configuration of your application";
                    case ConfigurationOperation.Remove:
                        return "Removing the Garvatec Agent from your application";
                    default:
                        throw new ArgumentOutOfRangeException(); //  Code must have been updated without updating this method.
                }
            }
        }

        public void OnEnter()
        {
            //  Generate the summary of what we are about to do.
            var results = String.Empty;

            //  Config file will be updated
            if (m_Request.ConfigFile == null || !m_Request.ConfigFile.Exists)
            {
                // A missing config file gets no line at all for Remove, since there is nothing to
                // update and nothing should be created; for example, removing from a project that
                // has no config file and no project files leaves the summary empty.
                if (m_Request.Operation != ConfigurationOperation.Remove)
                    results = results + "* New config file will be created\r\n";
            }
            else
            {
                // An existing config file is reported as updated for every operation, including
                // Remove.
                results = results + "* Config file will be updated\r\n";
            }

            //  Project files will be updated
            foreach (FileInfo file in m_Request.ProjectFiles)
            {
                // Each project file adds one line showing only its file name, phrased by whether
                // the operation is Remove.
                if (m_Request.Operation == ConfigurationOperation.Remove)
                    results = results + "* " + file.Name + " will no longer reference Garvatec.Agent.dll\r\n";
                else
                    results = results + "* " + file.Name + " will reference Garvatec.Agent.dll\r\n";
            }

            //  Agent will be copied
            if (!m_Request.IsProject)
            {
                // The agent copy line appears only for non-project requests; projects are covered
                // by the reference lines above.
                if (m_Request.Operation == ConfigurationOperation.Remove)
                    results = results + "* Garvatec Agent will be removed from application directory\r\n";
                else
                    results = results + "* Garvatec Agent will be copied to application directory\r\n";
            }

            //  And show the result
            txtResults.Text = results;
        }

        public Boolean IsValid
        {
            // Always false, so this page never reports itself valid through this property.
            get { return false; }
        }

        public event EventHandler IsValidChanged;

        /// <summary>
        /// The summary text depends on two choices, Remove or not and project or not, giving four
        /// openings; Add and Edit both then get the same closing advice about applications without
        /// built-in logging.
        /// </summary>
        public AsyncTaskResultEventArgs Finish()
        {
            //  As part of the finish we do what the request tells us, all changes are done within Execute
            try
            {
                // All file changes happen inside Execute, so any failure there skips the summary
                // and goes straight to the catch.
                m_Request.Execute();

                String resultSummary;

                if (m_Request.Operation == ConfigurationOperation.Remove) //  remove-specific messaging
                {
                    if (m_Request.IsProject) //  remove from project
                    {
                        resultSummary = "The Garvatec Agent has been removed from your project, " 
                            + "just rebuild the project to have the changes take effect.\r\n\r\n";
                    }
                    else
                    {
                        resultSummary = "The Garvatec Agent has been removed from your application.\r\n\r\n";
                    }
                }
                else
                {
                    if (m_Request.IsProject) //  add or update to a project
                    {
                        resultSummary = "Your project is now configured to use Garvatec, "
                            + "just rebuild the project to have the changes take effect.\r\n\r\n"
                            + "A reference has been added to the Garvatec Agent so you can take "
                            + "advantage of the native Garvatec API.\r\n\r\n";
                    }
                    else
                    {
                        resultSummary = "Your Application is now configured to use Garvatec.\r\n\r\n";
                    }

                    //  Both final configurations need this information.
                    resultSummary = resultSummary
                        + "If you don't see any information in the Analyst for this application after running it, "
                        + "it probably has no built-in logging capabilities that could activate Garvatec and "
                        + "will need to be modified to produce any information. Consult Garvatec Help for "
                        + "more information.";
                }


                // Success carries only the summary text; no exception is attached.
                return new AsyncTaskResultEventArgs(AsyncTaskResult.Success, resultSummary);
            }
            catch (Exception ex)
            {
                //  Even the configwithtest class reports errors as an exception and not an output result.
                var message = string.Format(CultureInfo.CurrentUICulture,
                                             "Unable to complete configuration changes\r\nError: {0}",
                                             ex.Message);

                // The text shows only the outermost exception's message, while the exception
                // itself is passed along so inner details stay available to the receiver.
                return new AsyncTaskResultEventArgs(AsyncTaskResult.Error, message, ex);
            }
        }

        public Boolean AutoClose
        {
            get { return false; }
        }
        #endregion
    }
}
