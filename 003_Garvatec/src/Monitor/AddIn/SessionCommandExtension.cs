/*
 * Wraps a registered ISessionCommand, which is initialized with its repository add-in. The command
 * manager calls RegisterCommands to register commands, BeforeCommandsDisplay before showing them,
 * and Process when one is chosen. Each of these three calls does nothing while Extension is null,
 * and configuration changes are forwarded with exceptions logged.
 */
using System;
using Garvatec.Analyst.AddIn;
using Garvatec.Analyst.Data;

namespace Garvatec.Monitor.AddIn
{
    internal class SessionCommandExtension : LoadedExtension<ISessionCommand>
    {
        private readonly RepositoryAddIn m_RepositoryAddIn;

        public SessionCommandExtension(RegisteredExtensionType<ISessionCommand> registeredType, RepositoryAddIn repositoryAddIn) : base(registeredType)
        {
            m_RepositoryAddIn = repositoryAddIn;
        }

        public void RegisterCommands(IUserInterfaceContext controller)
        {
            // Reading Extension once into a local keeps the null check and the call on the same
            // instance.
            ISessionCommand command = this.Extension;

            if (command != null)
                command.RegisterCommands(controller);
        }

        public void BeforeCommandsDisplay(IUserInterfaceContext controller, ISessionSummary[] sessionSummaries)
        {
            ISessionCommand command = this.Extension;

            if (command != null)
                command.BeforeCommandsDisplay(controller, sessionSummaries);
        }

        public void Process(IUserInterfaceContext controller, string commandName, ISessionSummary[] sessionSummaries)
        {
            ISessionCommand command = this.Extension;

            if (command != null)
                command.Process(controller, commandName, sessionSummaries);
        }

        /// <summary>
        /// Gives the newly created command its repository add-in.
        /// </summary>
        protected override void OnInitialize(ISessionCommand newExtension)
        {
            newExtension.Initialize(m_RepositoryAddIn);
        }

        /// <summary>
        /// Any exception raised while notifying the add-in is logged as an error and swallowed.
        /// </summary>
        protected override void OnConfigurationChanged(Object sender, EventArgs args)
        {
            try
            {
                this.Extension.ConfigurationChanged();
            }
            catch (Exception ex)
            {
                Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Error notifying addin of configuration update", "While notifying the {0} for add in {1} that the configuration has changed an exception was thrown.  The addin may be in an inconsistent state.\r\nException: {2}", "Session Command", this.Name, ex.Message);
            }
        }
    }
}
