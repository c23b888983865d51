/*
 * Connects session command extensions to the shared command list. During OnInitialize each
 * extension receives a SessionCommandState bound to it and registers its commands, which are
 * stored under "extension~command" full names. UpdateCommands ensures initialization and then lets
 * every extension enable, disable or relabel its commands for the selected session summaries.
 * Process sends a chosen command back to the extension that owns it. Exceptions from an extension
 * are logged, and the loop continues with the next one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Garvatec.Analyst.AddIn;
using Garvatec.Analyst.Data;

namespace Garvatec.Monitor.AddIn
{
    //WARNING: This class does NOT support being used on multiple threads concurrently.

    internal class SessionCommandManager : ExtensionCommandManager<SessionCommand>
    {
        /// <summary>
        /// Source of the session command extensions, read each time commands are registered or
        /// updated.
        /// </summary>
        private readonly RepositoryAddInManager m_RepositoryAddInManager;

        public SessionCommandManager(RepositoryAddInManager repositoryAddInManager)
            : base(repositoryAddInManager.AddInManager)
        {
            m_RepositoryAddInManager = repositoryAddInManager;
        }

        public void UpdateCommands(ISessionSummary[] sessionSummaries)
        {
            if (sessionSummaries == null)
                throw new ArgumentNullException("sessionSummaries");

            EnsureInitialized();

            IList<SessionCommandExtension> commands = m_RepositoryAddInManager.GetSessionCommands();

            lock (Lock)
            {
                foreach (SessionCommandExtension extension in commands)
                {
                    // A fresh context for each extension binds every UpdateCommand call it makes
                    // to that extension's own command names.
                    SessionCommandState context = new SessionCommandState(this, extension);
                    try
                    {
                        // An UpdateCommand call for a name the extension never registered throws
                        // InvalidOperationException, which ends up here and is logged with the
                        // extension's name.
                        extension.BeforeCommandsDisplay(context, sessionSummaries);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Unable to update commands for a session command add in", "While updating commands an exception was thrown.  Some or all commands may not be updated for this add in.\r\nAdd In: {0}\r\nException: {1}", extension.Name, ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Process does not call EnsureInitialized; it expects a command that was already
        /// registered.
        /// </summary>
        public void Process(SessionCommand command, ISessionSummary[] sessionSummaries)
        {
            if (command == null)
                throw new ArgumentNullException("command");

            if (sessionSummaries == null)
                throw new ArgumentNullException("sessionSummaries");

            // The context is bound to the command's owning extension, so updates made while
            // processing stay within that extension's commands.
            SessionCommandState context = new SessionCommandState(this, command.Extension);
            try
            {
                command.Extension.Process(context, command.Name, sessionSummaries);
            }
            catch (Exception ex)
            {
                Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Unable to update commands for a session command add in", "While updating commands an exception was thrown.  Some or all commands may not be updated for this add in.\r\nAdd In: {0}\r\nException: {1}", command.Name, ex.Message);
            }
        }

        /// <summary>
        /// Called only through SessionCommandState. An empty name is rejected with
        /// ArgumentNullException, just like a null one.
        /// </summary>
        private void RegisterCommand(SessionCommandExtension addIn, string name, bool isUserInteractive, string label, string toolTip, string group, Icon icon)
        {
            if (addIn == null)
                throw new ArgumentNullException("addIn");

            if (String.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            // The command's full name is built from the extension name, so registration and later
            // lookups use the same key.
            SessionCommand command = new SessionCommand(addIn, name, isUserInteractive, label, toolTip, group, icon);

            RegisterCommand(command);
        }

        private void UpdateCommand(SessionCommandExtension addIn, string name, bool isEnabled)
        {
            if (addIn == null)
                throw new ArgumentNullException("addIn");

            if (String.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            lock (Lock)
            {
                // Example: extension "Export" updating "Copy" looks up "Export~Copy", so an
                // extension cannot reach another extension's command of the same short name.
                string fullName = SessionCommand.GetFullName(addIn, name);

                SessionCommand command;
                // A missing full name throws instead of registering a new command.
                if (Commands.TryGetValue(fullName, out command) == false)
                    throw new InvalidOperationException("There is no command registered with the name " + name);

                command.Enabled = isEnabled;
            }
        }

        private void UpdateCommand(SessionCommandExtension addIn, string name, string label, string toolTip, bool isEnabled)
        {
            if (addIn == null)
                throw new ArgumentNullException("addIn");

            if (String.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            // The label must be non-empty, while toolTip is assigned as given and may be null.
            if (String.IsNullOrEmpty(label))
                throw new ArgumentNullException("label");

            lock (Lock)
            {
                string fullName = SessionCommand.GetFullName(addIn, name);

                SessionCommand command;
                if (Commands.TryGetValue(fullName, out command) == false)
                    throw new InvalidOperationException("There is no command registered with the name " + name);

                command.Label = label;
                command.ToolTip = toolTip;
                command.Enabled = isEnabled;
            }
        }

        /// <summary>
        /// Runs without taking Lock itself. Each extension's RegisterCommands call is isolated, so
        /// one failure leaves the other extensions' commands registered.
        /// </summary>
        protected override void OnInitialize()
        {
            IList<SessionCommandExtension> commands = m_RepositoryAddInManager.GetSessionCommands();

            foreach (SessionCommandExtension extension in commands)
            {
                SessionCommandState context = new SessionCommandState(this, extension);
                try
                {
                    extension.RegisterCommands(context);
                }
                catch (Exception ex)
                {
                    Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Unable to register commands for a session command add in", "While registering commands an exception was thrown.  Some or all commands may not be registered for this add in.\r\nAdd In: {0}\r\nException: {1}", extension.Name, ex.Message);
                }
            }
        }


        /// <summary>
        /// Implements IUserInterfaceContext for a single extension, turning each call into one of
        /// the manager's private methods with that extension supplied.
        /// </summary>
        private class SessionCommandState : IUserInterfaceContext
        {
            private readonly SessionCommandManager m_CommandManager;
            private readonly SessionCommandExtension m_Extension;

            internal SessionCommandState(SessionCommandManager commandManager, SessionCommandExtension extension)
            {
                m_CommandManager = commandManager;
                m_Extension = extension;
            }

            public void RegisterCommand(string name, bool isUserInteractive, string label, string toolTip)
            {
                // The short overload registers with no group and no icon.
                m_CommandManager.RegisterCommand(m_Extension, name, isUserInteractive, label, toolTip, null, null);
            }

            public void RegisterCommand(string name, bool isUserInteractive, string label, string toolTip, string group, Icon icon)
            {
                m_CommandManager.RegisterCommand(m_Extension, name, isUserInteractive, label, toolTip, group, icon);
            }

            public void UpdateCommand(string name, bool isEnabled)
            {
                m_CommandManager.UpdateCommand(m_Extension, name, isEnabled);
            }

            public void UpdateCommand(string name, string label, string toolTip, bool isEnabled)
            {
                m_CommandManager.UpdateCommand(m_Extension, name, label, toolTip, isEnabled);
            }
        }
    }
}
