using System;
using System.Drawing;

namespace Garvatec.Monitor.AddIn
{
    /// <summary>
    /// The common definition of a command provided by an add in.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("FullName: {FullName} Enabled: {Enabled}")]
    internal abstract class ExtensionCommand
    {
        /// <summary>
        /// Constructs a new instance of an add in command.
        /// </summary>
        /// <param name="addIn">The add in this command is part of, its resources will be used.</param>
        /// <param name="fullName">The full name of the command, must be unique within the specified addin.</param>
        /// <param name="name">The name of the command.  Null is not allowed.</param>
        /// <param name="isUserInteractive">True indicates that this command can proceed in the foreground, initiated by a user.</param>
        /// <param name="label">The name of the action to appear in the pulldown menu.  Null is not allowed.</param>
        /// <param name="toolTip">The text describing the action to appear as the tooltip, or null for none.</param>
        /// <param name="group">The group this menu item should appear in, or null for no group.</param>
        /// <param name="icon">The icon to display with this menu item, or null for no icon.</param>
        internal ExtensionCommand(GlobalAddIn addIn, string fullName, string name, bool isUserInteractive, string label, string toolTip, string group, Icon icon)
        {
            if (addIn == null)
            {
                throw new ArgumentNullException("addIn");
            }

            // Empty strings are rejected as well as null, both as ArgumentNullException. toolTip,
            // group and icon may be null.
            if (string.IsNullOrEmpty(fullName))
            {
                throw new ArgumentNullException("fullName");
            }

            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            if (string.IsNullOrEmpty(label))
            {
                throw new ArgumentNullException("label");
            }

            // GroupFullName below prefixes the add-in name. For example, add-in "Reports" with
            // group "Export" gives "Reports~Export", so equal group names from different add-ins
            // stay apart. A null or empty group gives the empty string, the same value as
            // ExtensionCommandGroup.DefaultGroup. GroupFullName is computed only here, so setting
            // Group later does not change it.
            AddIn = addIn;
            Name = name;
            IsUserInteractive = isUserInteractive;
            FullName = fullName;
            Label = label;
            ToolTip = toolTip;
            Group = group;
            Icon = icon;

            //the group is scoped to the add in that defines it
            GroupFullName = string.IsNullOrEmpty(Group) ? string.Empty : AddIn.Name + "~" + Group;
            // New commands start enabled.
            Enabled = true;
        }

        /// <summary>
        /// The add in this command is part of.
        /// </summary>
        public GlobalAddIn AddIn { get; private set; }

        /// <summary>
        /// The full name of the command, unique within its add in.
        /// </summary>
        public string FullName { get; private set; }

        /// <summary>
        /// The name of the command.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// True if the command can run in the foreground initiated by a user.
        /// </summary>
        public bool IsUserInteractive { get; private set; }

        /// <summary>
        /// The label to display for the command.
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// The tooltip to display for the command, if any.
        /// </summary>
        public string ToolTip { get; set; }

        /// <summary>
        /// The full name of the group this command belongs to, or empty for the default group.
        /// </summary>
        public string GroupFullName { get; private set; }

        /// <summary>
        /// The group this command should appear in, if any.
        /// </summary>
        public string Group { get; set; }

        /// <summary>
        /// The icon to display with the command, if any.
        /// </summary>
        public Icon Icon { get; set; }

        /// <summary>
        /// Whether the command is currently enabled.
        /// </summary>
        public bool Enabled { get; set; }
    }
}
