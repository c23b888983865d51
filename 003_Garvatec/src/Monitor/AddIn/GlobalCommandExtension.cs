using System.Drawing;
using System.Windows.Forms;

using Garvatec.Analyst.AddIn;

namespace Garvatec.Monitor.AddIn
{
    /// <summary>
    /// A global command provided by an add in.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("FullName: {FullName} Enabled: {Enabled}")]
    internal class GlobalAddInCommand : ExtensionCommand
    {
        /// <summary>
        /// Constructs a new instance of an add in command.
        /// </summary>
        /// <param name="type">The registered extension type in the addin that defines the command.</param>
        /// <param name="addIn">The add in this command is part of, its resources will be used.</param>
        internal GlobalAddInCommand(RegisteredExtensionType<IAddInCommand> type, GlobalAddIn addIn)
            : base(addIn, type.AddInType.FullName, type.Name,
              (type.GarvatecAttribute as GarvatecCommandAttribute == null) || ((GarvatecCommandAttribute)type.GarvatecAttribute).IsUserInteractive, //see if we have an attribute options, if so see if it's user interactive or not
              type.Name, 
              (type.GarvatecAttribute as GarvatecCommandAttribute == null) ? type.Description : ((GarvatecCommandAttribute)type.GarvatecAttribute).ToolTip, 
              (type.GarvatecAttribute as GarvatecCommandAttribute == null) ? null : ((GarvatecCommandAttribute)type.GarvatecAttribute).Group, 
              (type.GarvatecAttribute as GarvatecCommandAttribute == null) ? null : ((GarvatecCommandAttribute)type.GarvatecAttribute).Icon)
        {
        }


    }
}
