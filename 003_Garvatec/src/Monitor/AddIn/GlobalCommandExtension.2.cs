using System;
using System.Diagnostics;
using System.Windows.Forms;

using Garvatec.Monitor.AddIn.Internal;
using Garvatec.Analyst;
using Garvatec.Analyst.AddIn;

namespace Garvatec.Monitor.AddIn
{
    /// <summary>
    /// A wrapper for initializing and managing add-in extensions that export commands that should be presented in 
    /// the main ribbon context. The source of commands is derived from the <see cref="IAddInCommand"/> interface
    /// derived auto registration.
    /// </summary>
    internal class GlobalCommandExtension
        : LoadedExtension<IAddInCommand>
    {
        /// <summary>
        /// Handed to each new extension instance in OnInitialize.
        /// </summary>
        private readonly GlobalAddIn m_AddIn;

        public GlobalCommandExtension(RegisteredExtensionType<IAddInCommand> registeredType, GlobalAddIn addIn)
            : base(registeredType)
        {
            m_AddIn = addIn;
        }

        /// <summary>
        /// Called when the extension has been newly loaded to register all of its commands with the provided controller.
        /// </summary>
        /// <param name="controller"></param>
        public void RegisterCommands(IUserInterfaceContext controller)
        {
            // Reading Extension creates the instance on first access. A creation failure surfaces
            // here as an exception, which the command manager logs.
            IAddInCommand addInCommandExtension = Extension;
            addInCommandExtension?.RegisterCommands(controller);
        }

        /// <summary>
        /// Called when the user is about to be presented with the opportunity to exercise the commands, to allow for updating the UI state of the commands
        /// </summary>
        /// <param name="controller">The controller registering the available commands</param>
        /// <remarks>This should only happen when the host HOST is attempting to display the commands for which the extension provides functionality</remarks>
        public void BeforeCommandsDisplay(IUserInterfaceContext controller)
        {
            IAddInCommand addInCommandExtension = Extension;
            addInCommandExtension?.BeforeCommandsDisplay(controller);
        }

        /// <summary>
        /// Called when the command named has been activated and needs to be processed.
        /// </summary>
        /// <param name="controller"></param>
        /// <param name="commandName"></param>
        public void Process(IUserInterfaceContext controller, string commandName)
        {
            IAddInCommand addInCommandExtension = Extension;
            addInCommandExtension?.Process(controller, commandName);
        }

        /// <summary>
        /// Suitable for initializing the extension.
        /// </summary>
        /// <param name="newExtension"></param>
        /// <remarks>Assigns the add-in.</remarks>
        protected override void OnInitialize(IAddInCommand newExtension)
        {
            newExtension.Initialize(m_AddIn);
        }

        protected override void OnConfigurationChanged(object sender, EventArgs args)
        {
            try
            {
                // Exceptions are logged here so one extension cannot stop the other subscribers of
                // the add-in's ConfigurationChanged event from running.
                Extension.ConfigurationChanged();
            }
            catch (Exception ex)
            {
                Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Error notifying addin of configuration update", "While notifying the {0} for add in {1} that the configuration has changed an exception was thrown.  The addin may be in an inconsistent state.\r\nException: {2}", "Add In Command", Name, ex.Message);
            }
        }

    }
}
