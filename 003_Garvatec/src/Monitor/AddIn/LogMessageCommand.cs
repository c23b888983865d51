using System.Drawing;

namespace Garvatec.Monitor.AddIn
{
    /// <summary>
    /// An extension command associated with the log messages view - These may operate either on the whole view or on a selected subset defined in the actions.
    /// </summary>
    internal class LogMessageCommand : ExtensionCommand
    {
        internal LogMessageCommand(LogMessageCommandExtension extension, string name, bool isUserInteractive, string label, string toolTip, string group, Icon icon)
            : base(extension.Registration.GlobalAddIn, GetFullName(extension, name), name, isUserInteractive, label, toolTip, group, icon)
        {
            Extension = extension;
        }

        /// <summary>
        /// The extension we are associated with
        /// </summary>
        public LogMessageCommandExtension Extension
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the fully qualified name for the command
        /// </summary>
        /// <param name="handler"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string GetFullName(LogMessageCommandExtension handler, string name)
        {
            // For example, extension "Export" with command "Csv" gives "Export~Csv". The same
            // command name under two extensions still yields distinct full names.
            return handler.Name + "~" + name;
        }
    }
}
