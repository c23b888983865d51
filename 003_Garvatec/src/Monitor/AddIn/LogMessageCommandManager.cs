/*
 * Connects log message command add-ins to the shared command list for a selection of log messages.
 * During initialization each add-in registers its commands; before display each add-in can enable,
 * disable or relabel them; when a user picks one, its owning add-in processes it. Add-ins never
 * touch the manager directly: each call hands them a small context object that is bound to that
 * add-in and forwards to the private register and update methods. Exceptions thrown by an add-in
 * are logged per add-in, so one failing add-in does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using Garvatec.Analyst.AddIn;
using Garvatec.Analyst.Data;
using Garvatec.Monitor.AddIn.Helpers;

namespace Garvatec.Monitor.AddIn
{
    /// <summary>
    /// Manages Session <see cref="LogMessageCommand"/>s.
    /// </summary>
    /// <remarks>This class is not threadsafe.</remarks>
    internal class LogMessageCommandManager : ExtensionCommandManager<LogMessageCommand>
    {
        /// <summary>
        /// Source of the loaded log message command extensions; it is queried again on every
        /// initialization and update rather than cached here.
        /// </summary>
        private readonly SessionAddInManager m_SessionAddInManager;

        /// <summary>
        /// Create the Log Message Command Manager.
        /// </summary>
        public LogMessageCommandManager(SessionAddInManager addInManager)
            : base(addInManager.RepositoryAddInManager.AddInManager)
        {
            m_SessionAddInManager = addInManager;
        }

        /// <summary>
        /// Updates the commands to be displayed based on this selection of log messages.
        /// </summary>
        public void UpdateCommands(ILogMessage[] messages)
        {
            // Initialization must come first so that commands are registered before any add-in is
            // asked to update their state for this selection.
            EnsureInitialized();    //we need to have been initialized so we know if we have any add ins or not.

            IList<LogMessageCommandExtension> commands = m_SessionAddInManager.GetLogMessageCommands();

            // Add-ins call back into UpdateCommand from inside BeforeCommandsDisplay on this
            // thread, which takes the same lock again; the C# lock statement allows re-entry by
            // the owning thread, so this does not deadlock.
            lock (this.Lock)
            {
                //process all the commands for the add ins.
                foreach (LogMessageCommandExtension command in commands)
                {
                    // A new context per add-in means any register or update call the add-in makes
                    // is attributed to that add-in's commands only.
                    LogMessageCommandState state = new LogMessageCommandState(this, command);

                    try
                    {
                        command.BeforeCommandsDisplay(state, messages);
                    }
                    catch (Exception ex)
                    {
                        // Only this add-in's commands may be left stale; the loop continues with
                        // the next add-in.
                        Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Unable to update commands for a log message command add in", "While updating commands an exception was thrown.  Some or all commands may not be updated for this add in.\r\nAdd In: {0}\r\nException: {1}", command.Name, ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Processes a specific log message command
        /// </summary>
        public void Process(LogMessageCommand command, Analyst.Data.ILogMessage[] messages)
        {
            if (command == null)
                throw new ArgumentNullException("command");

            // The context is bound to the extension that owns the command, so the add-in can
            // update its own commands while processing.
            LogMessageCommandState state = new LogMessageCommandState(this, command.Extension);

            try
            {
                // The add-in receives the short command name it registered, not the combined full
                // name used as the dictionary key.
                command.Extension.Process(state, command.Name, messages);
            }
            catch (Exception ex)
            {
                Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Unable to update commands for a log message command add in", "While updating commands an exception was thrown.  Some or all commands may not be updated for this add in.\r\nAdd In: {0}\r\nException: {1}", command.Name, ex.Message);
            }
        }

        private void RegisterCommand(LogMessageCommandExtension addIn, string name, bool isUserInteractive, string label, string toolTip, string group, System.Drawing.Icon icon)
        {
            if (addIn == null)
                throw new ArgumentNullException("addIn");

            // An empty name is rejected with the same exception type as a null one.
            if (String.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            LogMessageCommand command = new LogMessageCommand(addIn, name, isUserInteractive, label, toolTip, group, icon);

            // Hands the command to the base manager, which stores it in the Commands dictionary
            // used by the update methods.
            this.RegisterCommand(command);
        }

        private void UpdateCommand(LogMessageCommandExtension addIn, string name, bool isEnabled)
        {
            if (addIn == null)
                throw new ArgumentNullException("addIn");

            if (String.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");
            
            lock (this.Lock)
            {
                // The lookup key is built from both the add-in and the name, so an update only
                // finds a command registered by the same add-in under the same name.
                string fullName = LogMessageCommand.GetFullName(addIn, name);

                LogMessageCommand command;
                // Updating a name that was never registered is an error rather than an implicit
                // registration.
                if (!this.Commands.TryGetValue(fullName, out command))
                    throw new InvalidOperationException("There is no command registered with the name " + name);

                command.Enabled = isEnabled;
            }
        }

        private void UpdateCommand(LogMessageCommandExtension addIn, string name, string label, string toolTip, bool isEnabled)
        {
            if (addIn == null)
                throw new ArgumentNullException("addIn");

            if (String.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            // This overload requires a label because it replaces the displayed label; the tool tip
            // may still be null.
            if (String.IsNullOrEmpty(label))
                throw new ArgumentNullException("label");

            lock (this.Lock)
            {
                string fullName = LogMessageCommand.GetFullName(addIn, name);

                LogMessageCommand command;
                if (!this.Commands.TryGetValue(fullName, out command))
                    throw new InvalidOperationException("There is no command registered with the name " + name);

                command.Label = label;
                command.ToolTip = toolTip;
                command.Enabled = isEnabled;
            }
        }

        /// <summary>
        /// This is the function that must register the managed commands.
        /// </summary>
        protected override void OnInitialize()
        {
            // Runs without taking the manager lock, unlike UpdateCommands.
            IList<LogMessageCommandExtension> commands = m_SessionAddInManager.GetLogMessageCommands();

            //process all the commands for the add ins.
            foreach (LogMessageCommandExtension command in commands)
            {
                LogMessageCommandState state = new LogMessageCommandState(this, command);

                try
                {
                    // Each add-in registers its commands through its own context, which ends in
                    // RegisterCommand below.
                    command.RegisterCommands(state);
                }
                catch (Exception ex)
                {
                    // A failure here can leave an add-in with only the commands it registered
                    // before throwing.
                    Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Unable to register commands for a log message command add in", "While registering commands an exception was thrown.  Some or all commands may not be registered for this add in.\r\nAdd In: {0}\r\nException: {1}", command.Name, ex.Message);
                }
            }
        }


        /// <summary>
        /// A wrapper around this command manager that routes requests to the right spot.
        /// </summary>
        private class LogMessageCommandState : IUserInterfaceContext
        {
            /// <summary>
            /// Private nested class, so it can reach the manager's private register and update
            /// methods while add-ins only see IUserInterfaceContext.
            /// </summary>
            private readonly LogMessageCommandManager m_CommandManager;
            private readonly LogMessageCommandExtension m_AddIn;

            internal LogMessageCommandState(LogMessageCommandManager commandManager, LogMessageCommandExtension addIn)
            {
                m_CommandManager = commandManager;
                m_AddIn = addIn;
            }

            /// <summary>
            /// Registers another Command for this Session Command.
            /// </summary>
            public void RegisterCommand(string name, bool isUserInteractive, string label, string toolTip)
            {
                // The short overload registers with no group and no icon.
                m_CommandManager.RegisterCommand(m_AddIn, name, isUserInteractive, label, toolTip, null, null);
            }

            /// <summary>
            /// Registers another Command for this Session Command.
            /// </summary>
            public void RegisterCommand(string name, bool isUserInteractive, string label, string toolTip, string group, System.Drawing.Icon icon)
            {
                m_CommandManager.RegisterCommand(m_AddIn, name, isUserInteractive, label, toolTip, group, icon);
            }

            /// <summary>
            /// Updates the enabled state of the command or a sub-command.
            /// </summary>
            public void UpdateCommand(string name, bool isEnabled)
            {
                m_CommandManager.UpdateCommand(m_AddIn, name, isEnabled);
            }

            /// <summary>
            /// Updates the state of the command or a sub-command.
            /// </summary>
            public void UpdateCommand(string name, string label, string toolTip, bool isEnabled)
            {
                m_CommandManager.UpdateCommand(m_AddIn, name, label, toolTip, isEnabled);
            }
        }
    }
}
