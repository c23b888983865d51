using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Garvatec.Analyst.AddIn;

namespace Garvatec.Monitor.AddIn
{
    /// <summary>
    /// Abstract class for objects that manage lists of extension commands for a collection of extensions.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    internal abstract class ExtensionCommandManager<T> where T:ExtensionCommand
    {
        /// <summary>
        /// Commands are keyed by full name, compared ignoring case, so two names that differ only
        /// in case collide.
        /// </summary>
        private readonly Dictionary<string, T> m_Commands = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Groups are keyed by group full name, also ignoring case. The "" entry is the default
        /// group.
        /// </summary>
        private readonly Dictionary<string, ExtensionCommandGroup<T>> m_GroupedCommands = new Dictionary<string, ExtensionCommandGroup<T>>(StringComparer.OrdinalIgnoreCase);
        private readonly object m_Lock = new object();
        private readonly AddInManager m_AddInManager;
        private bool m_Initialized;
        private bool m_Initializing;

        protected ExtensionCommandManager(AddInManager addInManager)
        {
            m_AddInManager = addInManager;

            //all managers have the default group
            m_GroupedCommands.Add("", new ExtensionCommandGroup<T>(""));
        }

        protected abstract void OnInitialize();

        /// <summary>
        /// Gets the full collection of unique command groups managed by this manager.
        /// </summary>
        public Dictionary<string, ExtensionCommandGroup<T>> CommandGroups
        {
            get
            {
                EnsureInitialized();
                return m_GroupedCommands;
            }
        }

        /// <summary>
        /// The commands registered under each command group.
        /// </summary>
        public Dictionary<string, T> Commands
        {
            get
            {
                EnsureInitialized();
                return m_Commands;
            }
        }

        public bool HaveCommands
        {
            get
            {
                EnsureInitialized();

                return (m_Commands.Count > 0);
            }
        }

        protected object Lock
        {
            get { return m_Lock; }
        }

        protected AddInManager AddInManager
        {
            get { return m_AddInManager; }
        }

        protected void EnsureInitialized()
        {
            lock (m_Lock)
            {
                // The flag is never reset, so a failed OnInitialize is not retried. Any commands
                // registered before the failure stay in place.
                if (m_Initialized == false)
                {
                    // We must flag us as initialized before we initialize else 
                    // we will loop forever.
                    m_Initialized = true;

                    try
                    {
                        // RegisterCommand accepts new commands only while this flag is set, that
                        // is, only during OnInitialize.
                        m_Initializing = true;

                        //import all available commands
                        OnInitialize();
                    }
                    finally
                    {
                        m_Initializing = false;
                    }
                }
            }
        }

        protected void RegisterCommand(T newCommand)
        {
            if (newCommand == null)
                throw new ArgumentNullException("newCommand");

            lock (Lock)
            {
                // Registration after initialization is rejected, so the command set is fixed once
                // it has been built.
                if (m_Initializing == false)
                    throw new InvalidOperationException("No new commands can be registered because the controller has completed initialization.  All commands should be registered during RegisterCommands.");

                // A duplicate full name throws. The message shows only the short name.
                if (m_Commands.ContainsKey(newCommand.FullName))
                    throw new InvalidOperationException("There is already a command registered with the name " + newCommand.Name);

                //store it with the commands
                m_Commands.Add(newCommand.FullName, newCommand);

                //and either store it into the existing group, or create a new group and then store it into the group
                ExtensionCommandGroup<T> group;

                // A group is created the first time a command names it.
                if(m_GroupedCommands.TryGetValue(newCommand.GroupFullName, out group) == false)
                {
                    group = new ExtensionCommandGroup<T>(newCommand.GroupFullName);

                    m_GroupedCommands.Add(group.GroupFullName, group);
                }

                //add the command to the group
                group.Commands.Add(newCommand.FullName, newCommand);
            }
        }


    }
}
