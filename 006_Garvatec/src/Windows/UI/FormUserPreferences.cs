using System.Configuration;
using System.Drawing;
using System.Windows.Forms;

namespace Garvatec.Windows.UI
{
    /// <summary>
    /// Settings of one window, saved per user: its last bounds and state are put back when it opens
    /// (unless preserveFormDefaults) and saved when it closes.
    /// </summary>
    internal class FormUserPreferences : ApplicationSettingsBase
    {
        private readonly Form m_Form;

        public FormUserPreferences(Form form, bool preserveFormDefaults = false, string settingsKey = null)
            : base(settingsKey ?? string.Empty)
        {
            m_Form = form;

            if (!preserveFormDefaults && WindowBounds != Rectangle.Empty)
            {
                m_Form.StartPosition = FormStartPosition.Manual;
                m_Form.Bounds = WindowBounds;
                m_Form.WindowState = WindowState == FormWindowState.Minimized ? FormWindowState.Normal : WindowState;
            }

            m_Form.FormClosing += (sender, e) =>
            {
                WindowState = m_Form.WindowState;
                WindowBounds = m_Form.WindowState == FormWindowState.Normal ? m_Form.Bounds : m_Form.RestoreBounds;
                Save();
            };
        }

        [UserScopedSetting]
        public Rectangle WindowBounds
        {
            get { return (Rectangle)this["WindowBounds"]; }
            set { this["WindowBounds"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Normal")]
        public FormWindowState WindowState
        {
            get { return (FormWindowState)this["WindowState"]; }
            set { this["WindowState"] = value; }
        }
    }
}
