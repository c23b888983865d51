namespace Garvatec.Monitor.Windows.Internal
{
    internal class ConfigurationSequencer : IUIWizardSequencer
    {
        #region IUIWizardSequencer Members
        private WizardEngine m_Engine;
        private ConfigurationRequest m_Request;

        public void Initialize(WizardEngine engine, object request)
        {
            m_Engine = engine;
            m_Request = (ConfigurationRequest) request;
        }

        #region IUIWizardSequencer Members

        public IUIWizardPage MoveNext()
        {
            // Remove needs no further input, so every later page is skipped, whatever page is
            // current.
            if (m_Request.Operation == ConfigurationOperation.Remove)
            {
                //if we're removing the configuration we no longer need to do anything further - any other data
                //was specified already.
                return m_Engine.FinishedPage;
            }

            //if they aren't allowing email, go straight to finish.
            if (m_Engine.CurrentPage is UIConfigurationPackagerPage && !m_Request.Configuration.Packager.AllowEmail)
            {
                // The packager page is the last input needed when e-mail is off; the pages after
                // it are skipped.
                return m_Engine.FinishedPage;
            }

            // Otherwise pages run strictly in list order, and the last one leads to the finished
            // page.
            if (m_Engine.CurrentPageIndex < (m_Engine.Pages.Count - 1))
            {
                //move to the next page
                return m_Engine.Pages[m_Engine.CurrentPageIndex + 1];
            }

            return m_Engine.FinishedPage;
        }

        public IUIWizardInputPage MovePrevious()
        {
            // Going back is only allowed from an input page; the previous page is cast to
            // IUIWizardInputPage, so a non-input page there would throw.
            if (m_Engine.CurrentPageIndex > 0)
            {
                //this wizard only sequences to previous *input* pages - not to confirmation or summary pages
                if (m_Engine.CurrentPage is IUIWizardInputPage)
                {
                    return (IUIWizardInputPage)m_Engine.Pages[m_Engine.CurrentPageIndex - 1];
                }
            }

            return null;
        }
        #endregion
        #endregion
    }
}
