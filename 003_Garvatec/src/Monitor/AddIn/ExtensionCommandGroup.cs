using System.Collections.Generic;

using Garvatec.Analyst.AddIn;

namespace Garvatec.Monitor.AddIn
{
    /// <summary>
    /// An encapsulation of all of the session action extensions that share a common group.
    /// </summary>
    internal class ExtensionCommandGroup<T> where T : ExtensionCommand
    {
        /// <summary>
        /// Equal to the GroupFullName that ExtensionCommand gives a command with no group.
        /// </summary>
        public const string DefaultGroup = "";
        private readonly string m_Name;
        private readonly object m_Lock = new object();
        /// <summary>
        /// Keys compare case-insensitively, so keys that differ only in case collide.
        /// </summary>
        private readonly Dictionary<string, T> m_Commands = new Dictionary<string, T>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Instantiates a new instance of the encapsulation.
        /// </summary>
        /// <param name="name">The name of the group, can't be null, use empty string for the default group.</param>
        public ExtensionCommandGroup(string name)
        {
            m_Name = name;
        }

        /// <summary>
        /// All the commands in this group.
        /// </summary>
        public Dictionary<string, T> Commands
        {
            get { return m_Commands; }
        }

        /// <summary>
        /// Check to see if we have any commands
        /// </summary>
        public bool HaveCommands
        {
            get
            {
                lock (m_Lock)
                {
                    return m_Commands.Count > 0;
                }
            }
        }

        /// <summary>
        /// Check to see if we have enabled commands
        /// </summary>
        public bool HaveEnabledCommands
        {
            get
            {
                // False for an empty group. True as soon as one command is enabled.
                bool haveEnabled = false;

                lock (m_Lock)
                {
                    foreach (T command in m_Commands.Values)
                    {
                        if (command.Enabled)
                        {
                            haveEnabled = true;
                            break;
                        }
                    }
                }

                return haveEnabled;
            }
        }

        /// <summary>
        /// The name of the group.
        /// </summary>
        public string GroupFullName
        {
            get { return m_Name; }
        }
    }
}
