using System.Drawing;
using System.Windows.Forms;

using Garvatec.Analyst;
using Garvatec.Analyst.AddIn;

namespace Garvatec.Monitor.AddIn
{
    /// <summary>
    /// A command associated with a specific global add-in.
    /// </summary>
    internal class GlobalCommand : ExtensionCommand
    {
        /// <summary>
        /// Create a new global command instance
        /// </summary>
        /// <param name="extension"></param>
        /// <param name="name"></param>
        /// <param name="isUserInteractive"></param>
        /// <param name="label"></param>
        /// <param name="toolTip"></param>
        /// <param name="group"></param>
        /// <param name="icon"></param>
        /// <remarks>Normally you do not call this method directly - commands are created via <see cref="IUserInterfaceContext.RegisterCommand(string,bool,string,string)"/>
        /// and <see cref="IUserInterfaceContext.RegisterCommand(string,bool,string,string,string,System.Drawing.Icon)"/> within the command definition passed for the extension.</remarks>
        internal GlobalCommand(GlobalCommandExtension extension, string name, bool isUserInteractive, string label, string toolTip, string group, Icon icon)
            : base(extension.Registration.GlobalAddIn, GetFullName(extension, name), name, isUserInteractive, label, toolTip, @group, icon)
        {
            // Kept so the manager can send Process and update calls back to the extension that
            // registered this command.
            Extension = extension;
        }

        /// <summary>
        /// The add-in whose extension is managing this command
        /// </summary>
        public GlobalCommandExtension Extension { get; private set; }

        /// <summary>
        /// Derives the name that identifies this command uniquely
        /// </summary>
        /// <param name="handler"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string GetFullName(GlobalCommandExtension handler, string name)
        {
            // The extension name is used as a prefix so commands from different extensions can
            // share a short name. For example, extension "A.B" with name "Export" gives
            // "A.B~Export".
            return handler.Name + @"~" + name;
        }
    }
}
