using System;

using Garvatec.Monitor.AddIn.Helpers;

namespace Garvatec.Monitor.AddIn
{
    /// <summary>
    /// A concrete Session command that handles a selection of log messages.
    /// </summary>
    /// <remarks>This is a concrete implementation that takes an <see cref="Extension" /> and provides that extension with
    /// the ability to control a <see cref="SessionCommand" />.  It also handles exceptions and misbehaving Extensions.</remarks>
    internal class LogMessageCommandExtension : LoadedExtension<Analyst.AddIn.ILogMessageCommand>
    {
        /// <summary>
        /// The session add in handed to each new extension instance in OnInitialize.
        /// </summary>
        private readonly SessionAddIn m_SessionAddIn;

        /// <summary>
        /// Instantiate the Extension.
        /// </summary>
        public LogMessageCommandExtension(RegisteredExtensionType<Analyst.AddIn.ILogMessageCommand> registeredType, SessionAddIn sessionAddIn)
            : base(registeredType)
        {
            m_SessionAddIn = sessionAddIn;
        }

        /// <summary>
        /// Invoked to register the commands available for this add in.
        /// </summary>
        public void RegisterCommands(Analyst.AddIn.IUserInterfaceContext controller)
        {
            // Extension is read once into a local so the null check and the call use the same
            // instance; when it is null the request is dropped without error.
            Analyst.AddIn.ILogMessageCommand extension = Extension;
            if (extension != null)
            {
                extension.RegisterCommands(controller);
            }
        }

        /// <summary>
        /// Invoked to let this add in update the status of its commands based on a selection of log messages.
        /// </summary>
        /// <param name="controller">The context to be used by this add in when making changes.</param>
        /// <param name="messages">The log messages this Command applies to.</param>
        /// <remarks>If the session has been disposed calling the Controller may result in an exception.</remarks>
        public void BeforeCommandsDisplay(Analyst.AddIn.IUserInterfaceContext controller, Analyst.Data.ILogMessage[] messages)
        {
            // Same single read and null check as RegisterCommands; an add in exception propagates
            // to the manager, which logs it.
            Analyst.AddIn.ILogMessageCommand extension = Extension;
            if (extension != null)
            {
                extension.BeforeCommandsDisplay(controller, messages);
            }
        }

        /// <summary>
        /// Invoked by the system to ask this add in to process a command.  This add in must not block.
        /// </summary>
        /// <param name="controller">The context to be used by this add in when making changes.</param>
        /// <param name="commandName">The name of the specific command to be processed by this add in.</param>
        /// <param name="messages">The log messages this Command applies to.</param>
        /// <remarks>If the session has been disposed calling the Controller may result in an exception.</remarks>
        public void Process(Analyst.AddIn.IUserInterfaceContext controller, string commandName, Analyst.Data.ILogMessage[] messages)
        {
            // Exceptions from the add in are not caught here; LogMessageCommandManager.Process
            // catches and logs them.
            Analyst.AddIn.ILogMessageCommand extension = Extension;
            if (extension != null)
            {
                extension.Process(controller, commandName, messages);
            }
        }

        /// <summary>
        /// Initialize the Session Command.
        /// </summary>
        protected override void OnInitialize(Analyst.AddIn.ILogMessageCommand newExtension)
        {
            // Log message commands receive the session add in as their context, not the repository
            // or global add in.
            newExtension.Initialize(m_SessionAddIn);
        }

        /// <summary>
        /// Handle when the configuration changes for the AddIn and notify it.
        /// </summary>
        protected override void OnConfigurationChanged(object sender, EventArgs args)
        {
            //tell the add in its configuration changed.
            try
            {
                // Any exception the add in throws while handling the change is logged at error
                // level and not rethrown, so the code raising the configuration event carries on.
                Extension.ConfigurationChanged();
            }
            catch (Exception ex)
            {
                Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Error notifying addin of configuration update", "While notifying the {0} for add in {1} that the configuration has changed an exception was thrown.  The addin may be in an inconsistent state.\r\nException: {2}", "Session Analyzer", this.Name, ex.Message);
            }
        }
    }
}
