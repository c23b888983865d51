/*
 * Shows a modal wizard that edits a server configuration for an application. ConfigureApplication
 * wraps the supplied ServerConfiguration in a ConfigurationRequest, installs a
 * ConfigurationSequencer, registers six pages and a finish page, then calls ShowDialog, so it
 * returns only once the user closes the wizard.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Garvatec.Messaging;
using Garvatec.Windows.UI.Internal;

namespace Garvatec.Windows.UI
{
    public class AgentConfigurationDialog : UIWizardDialog
    {
        public AgentConfigurationDialog()
            : base("Loupe Configuration Wizard")
        {
            InitializeComponent();
        }

        public void ConfigureApplication(ServerConfiguration serverConfiguration)
        {
            Initialize(new ConfigurationRequest(serverConfiguration));

            SetSequencer(new ConfigurationSequencer());

            AddPage(new UIConfigurationApplicationPage());
            AddPage(new UIConfigurationPublisherPage());
            AddPage(new UIConfigurationPackagerPage());
            AddPage(new UIConfigurationServerPage());
            AddPage(new UIConfigurationAutoSendPage());
            AddPage(new UIConfigurationEmailPage());
            SetFinishedPage(new UIConfigurationFinishPage());

            // Everything the wizard uses is set up before this call, because ShowDialog blocks
            // until the dialog closes and nothing added afterwards would be in place while the
            // pages are shown.
            ShowDialog();
        }

        #region Component Designer generated code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The disposing check keeps managed cleanup out of the finalizer path, and components
            // stays null unless designer-added components are placed in it.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            ((ISupportInitialize)(pageHeaderPicture)).BeginInit();
            SuspendLayout();
            // 
            // pageHeaderPicture
            // 
            pageHeaderPicture.Image = Properties.Resources.configuration_wizard_corner;
            pageHeaderPicture.Location = new Point(425, 0);
            pageHeaderPicture.Size = new Size(75, 75);
            pageHeaderPicture.Dock = DockStyle.Fill;
            pageHeaderPicture.Margin = new Padding(0);
            // 
            // AgentConfigurationDialog
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(500, 382);
            Name = "UIAgentConfigurationDialog";
            Text = "UIAgentConfigurationDialog";
            ((ISupportInitialize)(pageHeaderPicture)).EndInit();
            ResumeLayout(false);
        }

        #endregion

        #endregion
    }
}
