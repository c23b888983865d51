/*
 * Wraps a registered ISessionController for one session, holding the session add-in context, the
 * session and the caller's state until the controller is created.
 */
using System;
using Garvatec.Analyst.AddIn;
using Garvatec.Analyst.Data;

namespace Garvatec.Monitor.AddIn
{
    internal class SessionControllerExtension : LoadedExtension<ISessionController>
    {
        private readonly ISessionAddInContext m_SessionAddInContext;
        private readonly ISession m_Session;
        private readonly Object m_State;

        public SessionControllerExtension(RegisteredExtensionType<ISessionController> registeredType, ISessionAddInContext sessionAddInContext, ISession session, Object state) : base(registeredType)
        {
            m_SessionAddInContext = sessionAddInContext;
            m_Session = session;
            m_State = state;
        }

        /// <summary>
        /// The controller is initialized with its context and session before Open receives the
        /// state. If either call throws, the exception leaves this method.
        /// </summary>
        protected override void OnInitialize(ISessionController newExtension)
        {
            newExtension.Initialize(m_SessionAddInContext, m_Session);
            newExtension.Open(m_State);
        }

        /// <summary>
        /// Exceptions from the controller's ConfigurationChanged are logged and swallowed, so the
        /// notifying code keeps running.
        /// </summary>
        protected override void OnConfigurationChanged(Object sender, EventArgs args)
        {
            try
            {
                this.Extension.ConfigurationChanged();
            }
            catch (Exception ex)
            {
                Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Error notifying addin of configuration update", "While notifying the {0} for add in {1} that the configuration has changed an exception was thrown.  The addin may be in an inconsistent state.\r\nException: {2}", "Session Controller", this.Name, ex.Message);
            }
        }
    }
}
