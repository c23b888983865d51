namespace Garvatec.Monitor.Windows.Internal
{
    partial class UIConfigurationEmailPage
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.linkEmailServerWhatsThis = new System.Windows.Forms.LinkLabel();
            this.btnEmailServerTest = new System.Windows.Forms.Button();
            this.txtEmailServerPassword = new System.Windows.Forms.TextBox();
            this.toolTipGenerator = new System.Windows.Forms.ToolTip(this.components);
            this.chkEmailServerAuthentication = new System.Windows.Forms.CheckBox();
            this.txtEmailServer = new System.Windows.Forms.TextBox();
            this.chkOverrideEmailPort = new System.Windows.Forms.CheckBox();
            this.cboEmailPort = new System.Windows.Forms.ComboBox();
            this.chkUseSSL = new System.Windows.Forms.CheckBox();
            this.lblEmailServerPassword = new System.Windows.Forms.Label();
            this.lblEmailServerUser = new System.Windows.Forms.Label();
            this.txtEmailServerUser = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.garvatecHelpProvider = new System.Windows.Forms.HelpProvider();
            this.emailAuthenticationPanel = new System.Windows.Forms.Panel();
            this.emailPortPanel = new System.Windows.Forms.Panel();
            this.emailAuthenticationPanel.SuspendLayout();
            this.emailPortPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // linkEmailServerWhatsThis
            // 
            this.linkEmailServerWhatsThis.ActiveLinkColor = System.Drawing.Color.Black;
            this.linkEmailServerWhatsThis.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.linkEmailServerWhatsThis.AutoSize = true;
            this.linkEmailServerWhatsThis.Location = new System.Drawing.Point(308, 5);
            this.linkEmailServerWhatsThis.Name = "linkEmailServerWhatsThis";
            this.linkEmailServerWhatsThis.Size = new System.Drawing.Size(69, 13);
            this.linkEmailServerWhatsThis.TabIndex = 2;
            this.linkEmailServerWhatsThis.TabStop = true;
            this.linkEmailServerWhatsThis.Text = "What's This?";
            this.linkEmailServerWhatsThis.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkEmailServerWhatsThis_LinkClicked);
            // 
            // btnEmailServerTest
            // 
            this.btnEmailServerTest.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnEmailServerTest.Location = new System.Drawing.Point(135, 200);
            this.btnEmailServerTest.Name = "btnEmailServerTest";
            this.btnEmailServerTest.Size = new System.Drawing.Size(75, 23);
            this.btnEmailServerTest.TabIndex = 6;
            this.btnEmailServerTest.Text = "&Test";
            this.toolTipGenerator.SetToolTip(this.btnEmailServerTest, "Send a test email to the destination address using the supplied email server configuration.");
            this.btnEmailServerTest.UseVisualStyleBackColor = true;
            this.btnEmailServerTest.Click += new System.EventHandler(this.btnEmailServerTest_Click);
            // 
            // txtEmailServerPassword
            // 
            this.txtEmailServerPassword.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtEmailServerPassword.Location = new System.Drawing.Point(85, 50);
            this.txtEmailServerPassword.Name = "txtEmailServerPassword";
            this.txtEmailServerPassword.Size = new System.Drawing.Size(183, 20);
            this.txtEmailServerPassword.TabIndex = 7;
            this.txtEmailServerPassword.UseSystemPasswordChar = true;
            this.txtEmailServerPassword.TextChanged += new System.EventHandler(this.txtEmailServerPassword_TextChanged);
            // 
            // chkEmailServerAuthentication
            // 
            this.chkEmailServerAuthentication.AutoSize = true;
            this.chkEmailServerAuthentication.Location = new System.Drawing.Point(0, 1);
            this.chkEmailServerAuthentication.Name = "chkEmailServerAuthentication";
            this.chkEmailServerAuthentication.Size = new System.Drawing.Size(178, 17);
            this.chkEmailServerAuthentication.TabIndex = 3;
            this.chkEmailServerAuthentication.Text = "Authenticate to the Email Server";
            this.toolTipGenerator.SetToolTip(this.chkEmailServerAuthentication, "When checked, the packager will authenticate to the mail relay server using the supplied credentials");
            this.chkEmailServerAuthentication.UseVisualStyleBackColor = true;
            this.chkEmailServerAuthentication.CheckedChanged += new System.EventHandler(this.chkEmailServerAuthentication_CheckedChanged);
            // 
            // txtEmailServer
            // 
            this.txtEmailServer.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtEmailServer.Location = new System.Drawing.Point(49, 2);
            this.txtEmailServer.Name = "txtEmailServer";
            this.txtEmailServer.Size = new System.Drawing.Size(257, 20);
            this.txtEmailServer.TabIndex = 1;
            this.toolTipGenerator.SetToolTip(this.txtEmailServer, "The full DNS name of the server to send mail through");
            this.txtEmailServer.TextChanged += new System.EventHandler(this.txtEmailServer_TextChanged);
            // 
            // chkOverrideEmailPort
            // 
            this.chkOverrideEmailPort.AutoSize = true;
            this.chkOverrideEmailPort.Location = new System.Drawing.Point(0, 3);
            this.chkOverrideEmailPort.Name = "chkOverrideEmailPort";
            this.chkOverrideEmailPort.Size = new System.Drawing.Size(198, 17);
            this.chkOverrideEmailPort.TabIndex = 0;
            this.chkOverrideEmailPort.Text = "Connect to the Email Server on Port:";
            this.toolTipGenerator.SetToolTip(this.chkOverrideEmailPort, "Specify a TCP/IP port to use other than the default port (25)");
            this.chkOverrideEmailPort.UseVisualStyleBackColor = true;
            this.chkOverrideEmailPort.CheckedChanged += new System.EventHandler(this.chkOverrideEmailPort_CheckedChanged);
            // 
            // cboEmailPort
            // 
            this.cboEmailPort.FormattingEnabled = true;
            this.cboEmailPort.Location = new System.Drawing.Point(204, 1);
            this.cboEmailPort.Name = "cboEmailPort";
            this.cboEmailPort.Size = new System.Drawing.Size(64, 21);
            this.cboEmailPort.TabIndex = 1;
            this.toolTipGenerator.SetToolTip(this.cboEmailPort, "The port to connect on.  Click What's This? for more information on ports");
            this.cboEmailPort.TextUpdate += new System.EventHandler(this.cboEmailPort_TextUpdate);
            // 
            // chkUseSSL
            // 
            this.chkUseSSL.AutoSize = true;
            this.chkUseSSL.Location = new System.Drawing.Point(49, 80);
            this.chkUseSSL.Name = "chkUseSSL";
            this.chkUseSSL.Size = new System.Drawing.Size(107, 17);
            this.chkUseSSL.TabIndex = 4;
            this.chkUseSSL.Text = "Connect Via SSL";
            this.toolTipGenerator.SetToolTip(this.chkUseSSL, "If checked, the connection will be encrypted with SSL.");
            this.chkUseSSL.UseVisualStyleBackColor = true;
            this.chkUseSSL.CheckedChanged += new System.EventHandler(this.chkUseSSL_CheckedChanged);
            // 
            // lblEmailServerPassword
            // 
            this.lblEmailServerPassword.AutoSize = true;
            this.lblEmailServerPassword.Location = new System.Drawing.Point(18, 53);
            this.lblEmailServerPassword.Name = "lblEmailServerPassword";
            this.lblEmailServerPassword.Size = new System.Drawing.Size(56, 13);
            this.lblEmailServerPassword.TabIndex = 6;
            this.lblEmailServerPassword.Text = "Password:";
            // 
            // lblEmailServerUser
            // 
            this.lblEmailServerUser.AutoSize = true;
            this.lblEmailServerUser.Location = new System.Drawing.Point(18, 27);
            this.lblEmailServerUser.Name = "lblEmailServerUser";
            this.lblEmailServerUser.Size = new System.Drawing.Size(61, 13);
            this.lblEmailServerUser.TabIndex = 4;
            this.lblEmailServerUser.Text = "User name:";
            // 
            // txtEmailServerUser
            // 
            this.txtEmailServerUser.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtEmailServerUser.Location = new System.Drawing.Point(85, 24);
            this.txtEmailServerUser.Name = "txtEmailServerUser";
            this.txtEmailServerUser.Size = new System.Drawing.Size(183, 20);
            this.txtEmailServerUser.TabIndex = 5;
            this.txtEmailServerUser.TextChanged += new System.EventHandler(this.txtEmailServerUser_TextChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(2, 5);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(41, 13);
            this.label3.TabIndex = 0;
            this.label3.Text = "Server:";
            // 
            // garvatecHelpProvider
            // 
            this.garvatecHelpProvider.HelpNamespace = "Garvatec.chm";
            // 
            // emailAuthenticationPanel
            // 
            this.emailAuthenticationPanel.Controls.Add(this.txtEmailServerPassword);
            this.emailAuthenticationPanel.Controls.Add(this.txtEmailServerUser);
            this.emailAuthenticationPanel.Controls.Add(this.lblEmailServerPassword);
            this.emailAuthenticationPanel.Controls.Add(this.chkEmailServerAuthentication);
            this.emailAuthenticationPanel.Controls.Add(this.lblEmailServerUser);
            this.emailAuthenticationPanel.Location = new System.Drawing.Point(50, 119);
            this.emailAuthenticationPanel.Name = "emailAuthenticationPanel";
            this.emailAuthenticationPanel.Size = new System.Drawing.Size(271, 75);
            this.emailAuthenticationPanel.TabIndex = 5;
            // 
            // emailPortPanel
            // 
            this.emailPortPanel.Controls.Add(this.cboEmailPort);
            this.emailPortPanel.Controls.Add(this.chkOverrideEmailPort);
            this.emailPortPanel.Location = new System.Drawing.Point(50, 38);
            this.emailPortPanel.Name = "emailPortPanel";
            this.emailPortPanel.Size = new System.Drawing.Size(271, 24);
            this.emailPortPanel.TabIndex = 3;
            // 
            // UIConfigurationEmailPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.chkUseSSL);
            this.Controls.Add(this.emailPortPanel);
            this.Controls.Add(this.emailAuthenticationPanel);
            this.Controls.Add(this.btnEmailServerTest);
            this.Controls.Add(this.linkEmailServerWhatsThis);
            this.Controls.Add(this.txtEmailServer);
            this.Controls.Add(this.label3);
            this.Name = "UIConfigurationEmailPage";
            this.Size = new System.Drawing.Size(380, 232);
            this.emailAuthenticationPanel.ResumeLayout(false);
            this.emailAuthenticationPanel.PerformLayout();
            this.emailPortPanel.ResumeLayout(false);
            this.emailPortPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.LinkLabel linkEmailServerWhatsThis;
        private System.Windows.Forms.Button btnEmailServerTest;
        private System.Windows.Forms.ToolTip toolTipGenerator;
        private System.Windows.Forms.TextBox txtEmailServerPassword;
        private System.Windows.Forms.CheckBox chkEmailServerAuthentication;
        private System.Windows.Forms.TextBox txtEmailServer;
        private System.Windows.Forms.Label lblEmailServerPassword;
        private System.Windows.Forms.Label lblEmailServerUser;
        private System.Windows.Forms.TextBox txtEmailServerUser;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.HelpProvider garvatecHelpProvider;
        private System.Windows.Forms.Panel emailAuthenticationPanel;
        private System.Windows.Forms.Panel emailPortPanel;
        private System.Windows.Forms.ComboBox cboEmailPort;
        private System.Windows.Forms.CheckBox chkOverrideEmailPort;
        private System.Windows.Forms.CheckBox chkUseSSL;
    }
}
