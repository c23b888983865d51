using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

using Garvatec.Monitor.AddIn.Internal;
using Garvatec.Analyst;
using Garvatec.Analyst.AddIn;

namespace Garvatec.Monitor.AddIn
{
    /// <summary>
    /// Asks every global command extension to register its commands once. Later display updates and
    /// command runs go back to the extension that owns each command.
    /// </summary>
    internal class GlobalCommandManager : ExtensionCommandManager<GlobalCommand>
    {
        /// <summary>
        /// A per-extension view of the manager, handed to extension callbacks. Command names the
        /// extension passes are resolved within that extension only.
        /// </summary>
        private class CommandState : IUserInterfaceContext
        {
            readonly GlobalCommandManager m_CommandManager;
            readonly GlobalCommandExtension m_Extension;

            internal CommandState(GlobalCommandManager commandManager, GlobalCommandExtension extension)
            {
                m_CommandManager = commandManager;
                m_Extension = extension;
            }


            /// <summary>
            /// Register a new command to be available
            /// </summary>
            /// <param name="name">Unique name of the command (within the extension)</param>
            /// <param name="isUserInteractive">True if command requires user interaction (display something) to complete its work</param>
            /// <param name="label">The label shown to the user when they are selecting the command to invoke</param>
            /// <param name="toolTip">The tool tip giving more information about the command and what it will do</param>
            public void RegisterCommand(string name, bool isUserInteractive, string label, string toolTip)
            {
                // Commands registered this way get no group and no icon.
                m_CommandManager.RegisterCommand(m_Extension, name, isUserInteractive, label, toolTip, null, null);
            }

            /// <summary>
            /// Register a new command to be available
            /// </summary>
            /// <param name="name">Unique name of the command (within the extension)</param>
            /// <param name="isUserInteractive">True if command requires user interaction (display something) to complete its work</param>
            /// <param name="label">The label shown to the user when they are selecting the command to invoke</param>
            /// <param name="toolTip">The tool tip giving more information about the command and what it will do</param>
            /// <param name="group">The group that this command belongs to</param>
            /// <param name="icon">The icon associated with this command</param>
            public void RegisterCommand(string name, bool isUserInteractive, string label, string toolTip, string @group, Icon icon)
            {
                m_CommandManager.RegisterCommand(m_Extension, name, isUserInteractive, label, toolTip, @group, icon);
            }

            /// <summary>
            /// Update the command registration
            /// </summary>
            /// <param name="name">Unique name of the command (within the extension)</param>
            /// <param name="isEnabled">True if command should be enabled, false if it should be disabled</param>
            public void UpdateCommand(string name, bool isEnabled)
            {
                m_CommandManager.UpdateCommand(m_Extension, name, isEnabled);
            }

            /// <summary>
            /// Update the command registration
            /// </summary>
            /// <param name="name">Unique name of the command (within the extension)</param>
            /// <param name="label">The label shown to the user when they are selecting the command to invoke</param>
            /// <param name="toolTip">The tool tip giving more information about the command and what it will do</param>
            /// <param name="isEnabled">True if command should be enabled, false if it should be disabled</param>
            public void UpdateCommand(string name, string label, string toolTip, bool isEnabled)
            {
                m_CommandManager.UpdateCommand(m_Extension, name, label, toolTip, isEnabled);
            }
        }

        /// <summary>
        /// Create the command manager for the provided add-in manager.
        /// </summary>
        /// <param name="addInManager"></param>
        public GlobalCommandManager(AddInManager addInManager)
            : base(addInManager)
        { }

        /// <summary>
        /// Update the commands for each registered add-in - should be called before the commands are displayed to allow update their enabled status.
        /// </summary>
        public void UpdateCommands()
        {
            //make sure we've done the master registration
            EnsureInitialized();

            // The list is fetched on every call, so extensions that appeared after initialization
            // are also asked. Their UpdateCommand calls on names that were never registered throw.
            IList<GlobalCommandExtension> handlers = AddInManager.GetGlobalCommands();

            lock (Lock)
            {
                foreach (GlobalCommandExtension addIn in handlers)
                {
                    CommandState state = new CommandState(this, addIn);

                    try
                    {
                        // A failure in one extension is logged as a warning, and the loop
                        // continues with the next extension.
                        addIn.BeforeCommandsDisplay(state);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Unable to update commands for a session command add in", "While updating commands an exception was thrown.  Some or all commands may not be updated for this add in.\r\nAdd In: {0}\r\nException: {1}", addIn.Name, ex.Message);
                    }
                }
            }
        }

        public void Process(GlobalCommand command)
        {
            if(command == null)
                throw new ArgumentNullException("command");

            // The command's own extension is bound, so UpdateCommand calls made while it runs
            // resolve names in that extension.
            CommandState state = new CommandState(this, command.Extension);

            try
            {
                // Unlike UpdateCommands, this runs without the lock. Exceptions are logged and not
                // rethrown.
                command.Extension.Process(state, command.Name);
            }
            catch (Exception ex)
            {
                Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Unable to update commands for a session command add in", "While updating commands an exception was thrown.  Some or all commands may not be updated for this add in.\r\nAdd In: {0}\r\nException: {1}", command.Name, ex.Message);
            }
        }

        private void RegisterCommand(GlobalCommandExtension addIn, string name, bool isUserInteractive, string label, string toolTip, string group, Icon icon)
        {
            if (addIn == null)
                throw new ArgumentNullException("addIn");

            // An empty name is rejected with ArgumentNullException, the same as a null name.
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            GlobalCommand newCommand = new GlobalCommand(addIn, name, isUserInteractive, label, toolTip, group, icon);

            // Throws unless called during OnInitialize, and also throws on a duplicate full name.
            RegisterCommand(newCommand);
        }

        /// <summary>
        /// Update an existing command.
        /// </summary>
        /// <param name="addIn">The global add-in extension updating its own registration.</param>
        /// <param name="name">The name of the command to update.</param>
        /// <param name="isEnabled">True if command should be enabled, false to be disabled</param>
        private void UpdateCommand(GlobalCommandExtension addIn, string name, bool isEnabled)
        {
            if (addIn == null)
                throw new ArgumentNullException("addIn");

            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            lock (Lock)
            {
                // The short name is qualified with the extension name, so an extension can only
                // update its own commands.
                string fullName = GlobalCommand.GetFullName(addIn, name);

                GlobalCommand existingCommand;

                // The command must already exist, because updates never create commands. Reading
                // Commands takes the same lock again, which Monitor allows.
                if (Commands.TryGetValue(fullName, out existingCommand) == false)
                    throw new InvalidOperationException("There is no command registered with the name " + name);

                existingCommand.Enabled = isEnabled;
            }
        }

        /// <summary>
        /// Update the command registration
        /// </summary>
        /// <param name="addIn">The global add-in extension updating its own registration.</param>
        /// <param name="name">The name of the command to update (unique in the extension)</param>
        /// <param name="label">The label shown to the user when they are selecting the command to invoke</param>
        /// <param name="toolTip">The tool tip giving more information about the command and what it will do</param>
        /// <param name="isEnabled">True if command should be enabled, false if it should be disabled</param>
        private void UpdateCommand(GlobalCommandExtension addIn, string name, string label, string toolTip, bool isEnabled)
        {
            if (addIn == null)
                throw new ArgumentNullException("addIn");

            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            // The label must not be empty, but the tooltip may be null.
            if (string.IsNullOrEmpty(label))
                throw new ArgumentNullException("label");

            lock (Lock)
            {
                string fullName = GlobalCommand.GetFullName(addIn, name);

                GlobalCommand existingCommand;

                if (Commands.TryGetValue(fullName, out existingCommand) == false)
                    throw new InvalidOperationException("There is no command registered with the name " + name);

                existingCommand.Label = label;
                existingCommand.ToolTip = toolTip;

                existingCommand.Enabled = isEnabled;
            }
        }

        protected override void OnInitialize()
        {
            // EnsureInitialized already holds this lock. Taking it again succeeds because Monitor
            // locks are re-entrant.
            lock (Lock)
            {
                IList<GlobalCommandExtension> handlers = AddInManager.GetGlobalCommands();

                //we just loop through all global command handlers and make them register their controls
                foreach (GlobalCommandExtension addIn in handlers)
                {
                    CommandState state = new CommandState(this, addIn);

                    try
                    {
                        // Each extension registers through its own CommandState while registration
                        // is open. If one throws, its earlier registrations stay, and the loop
                        // moves on to the next extension.
                        addIn.RegisterCommands(state);
                    }
                    catch(Exception ex)
                    {
                        Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Unable to register commands for a global command add in", "While registering commands an exception was thrown.  Some or all commands may not be registered for this add in.\r\nAdd In: {0}\r\nException: {1}", addIn.Name, ex.Message);
                    }
                }
            }
        }
    }
}
