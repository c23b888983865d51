/*
 * A named command registered by a session command extension, carrying that extension so the
 * manager can route the command back to it.
 */
using System.Drawing;
using Garvatec.Analyst.AddIn;

namespace Garvatec.Monitor.AddIn
{
    internal class SessionCommand : ExtensionCommand
    {
        internal SessionCommand(SessionCommandExtension extension, string name, bool isUserInteractive, string label, string toolTip, string group, Icon icon)
            : base(extension.Registration.GlobalAddIn, GetFullName(extension, name), name, isUserInteractive, label, toolTip, group, icon)
        {
            Extension = extension;
        }

        public SessionCommandExtension Extension
        {
            get;
            private set;
        }

        /// <summary>
        /// Example: an extension named "Export" and a command "Copy" give "Export~Copy", the key
        /// the command manager uses to find the command.
        /// </summary>
        public static string GetFullName(SessionCommandExtension handler, string name)
        {
            return handler.Name + "~" + name;
        }
    }
}
