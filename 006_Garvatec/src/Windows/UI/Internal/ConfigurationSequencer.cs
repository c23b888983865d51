using System;

namespace Garvatec.Windows.UI.Internal
{
    /// <summary>
    /// A sequencer for the application UI that defines how the wizard pages will be stepped.
    /// </summary>
    internal class ConfigurationSequencer : IUIWizardSequencer
    {

        private WizardEngine m_Engine;
        private ConfigurationRequest m_Request;

        /// <summary>
        /// Initializes the sequencer
        /// </summary>
        public void Initialize(WizardEngine engine, Object request)
        {
            m_Engine = engine;
            // A hard cast: any other request type throws InvalidCastException here.
            m_Request = (ConfigurationRequest)request;
        }

        /// <summary>
        /// Determine the next wizard page, without actually switching
        /// </summary>
        public IUIWizardPage MoveNext()
        {
            //First, if we are doing a remove we skip to the last page.
            if (m_Request.Operation == ConfigurationOperation.Remove)
            {
                // Remove needs no further input, so every remaining page is skipped.
                return m_Engine.FinishedPage;
            }

            //OK, determine the next logical page.
            IUIWizardInputPage next = null;
            int index = m_Engine.CurrentPageIndex + 1;
            if (index < m_Engine.Pages.Count)
            {
                // Post-increment leaves index on the page after next, ready for the skip checks.
                next = m_Engine.Pages[index++];
            }

            // Each check skips at most one page and hands the following page to the later checks,
            // so they must follow the page order Server, AutoSend, Email. With both flags false,
            // Server becomes AutoSend, then Email, then the page after.
            if (next != null)
            {
                //Skip pages that don't apply to the current packager settings...
                if (next is UIConfigurationServerPage && !m_Request.Configuration.Packager.AllowServer)
                {
                    next = (index < m_Engine.Pages.Count) ? m_Engine.Pages[index++] : null;
                }

                if (next is UIConfigurationAutoSendPage && !m_Request.Configuration.Packager.AllowServer)
                {
                    next = (index < m_Engine.Pages.Count) ? m_Engine.Pages[index++] : null;
                }

                if (next is UIConfigurationEmailPage && !m_Request.Configuration.Packager.AllowEmail)
                {
                    next = (index < m_Engine.Pages.Count) ? m_Engine.Pages[index++] : null;
                }
            }

            //If there's a next page, go to it...
            if (next != null)
            {
                return next;
            }

            //Otherwise they are done...
            return m_Engine.FinishedPage;
        }

        /// <summary>
        /// Determine the previous wizard page, without actually switching
        /// </summary>
        public IUIWizardInputPage MovePrevious()
        {
            IUIWizardInputPage previous = null;
            int index = m_Engine.CurrentPageIndex - 1;
            if (index >= 0)
            {
                // Post-decrement leaves index on the page before previous.
                previous = m_Engine.Pages[index--];
            }

            // The same skipping as MoveNext, checked in reverse page order: Email, AutoSend,
            // Server.
            if (previous != null)
            {

                if (previous is UIConfigurationEmailPage && !m_Request.Configuration.Packager.AllowEmail)
                {
                    previous = (index >= 0) ? m_Engine.Pages[index--] : null;
                }

                if (previous is UIConfigurationAutoSendPage && !m_Request.Configuration.Packager.AllowServer)
                {
                    previous = (index >= 0) ? m_Engine.Pages[index--] : null;
                }

                if (previous is UIConfigurationServerPage && !m_Request.Configuration.Packager.AllowServer)
                {
                    previous = (index >= 0) ? m_Engine.Pages[index--] : null;
                }
            }

            // Null when no earlier page remains, unlike MoveNext, which falls back to
            // FinishedPage.
            return previous;
        }
    }
}
