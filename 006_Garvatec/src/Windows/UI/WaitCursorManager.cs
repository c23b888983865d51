using System;
using System.Windows.Forms;

namespace Garvatec.Windows.UI
{
    /// <summary>
    /// Shows the wait cursor over a control until disposed.
    /// </summary>
    public sealed class WaitCursorManager : IDisposable
    {
        private readonly Control m_Control;
        private readonly bool m_UsedWaitCursor;

        public WaitCursorManager(Control control)
        {
            m_Control = control;
            m_UsedWaitCursor = control.UseWaitCursor;
            control.UseWaitCursor = true;
            Cursor.Current = Cursors.WaitCursor;
        }

        public void Dispose()
        {
            m_Control.UseWaitCursor = m_UsedWaitCursor;
            Cursor.Current = Cursors.Default;
        }
    }
}
