using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Garvatec.Windows.UI
{
    public static class FormTools
    {
        /// <summary>
        /// Shows the control in the operating system's dialog font instead of the designer's.
        /// </summary>
        public static void ApplyOSFont(Control control)
        {
            Font font = SystemFonts.MessageBoxFont;
            if (font != null)
                control.Font = font;
        }

        /// <summary>
        /// Points the help provider's help file, named without a folder, at the file beside the program.
        /// </summary>
        public static void FixHelpProviderPath(HelpProvider helpProvider)
        {
            string helpFile = helpProvider.HelpNamespace;
            if (string.IsNullOrEmpty(helpFile) || Path.IsPathRooted(helpFile))
                return;

            helpProvider.HelpNamespace = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), helpFile);
        }
    }
}
