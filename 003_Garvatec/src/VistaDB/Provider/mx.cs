/*
 * Declares the handler signature for events raised with VistaDBRowUpdatingEventArgs.
 */
using System.Data.SqlTypes;
using System.Drawing.Design;
using System.Windows.Forms;

namespace VistaDB.Provider
{
    internal delegate void VistaDBRowUpdatingEventHandler(object sender, VistaDBRowUpdatingEventArgs e);
}
