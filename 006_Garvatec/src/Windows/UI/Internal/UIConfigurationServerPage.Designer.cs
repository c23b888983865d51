namespace Garvatec.Windows.UI.Internal
{
    partial class UIConfigurationServerPage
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
            this.chkUseSSL = new System.Windows.Forms.CheckBox();
            this.serverPortPanel = new System.Windows.Forms.Panel();
            this.cboServerPort = new System.Windows.Forms.ComboBox();
            this.chkOverrideServerPort = new System.Windows.Forms.CheckBox();
            this.btnSdsServerTest = new System.Windows.Forms.Button();
            this.txtSdsServer = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.privateSdsPanel = new System.Windows.Forms.Panel();
            this.txtAppPath = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.linkGarvatecSDS = new System.Windows.Forms.LinkLabel();
            this.optUsePrivateSDS = new System.Windows.Forms.RadioButton();
            this.optUseGarvatecSDS = new System.Windows.Forms.RadioButton();
            this.garvatecSdsPanel = new System.Windows.Forms.Panel();
            this.txtCustomerName = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.toolTipGenerator = new System.Windows.Forms.ToolTip(this.components);
            this.garvatecHelpProvider = new System.Windows.Forms.HelpProvider();
            this.lblTestStatus = new System.Windows.Forms.Label();
            this.testConnectionPanel = new System.Windows.Forms.Panel();
            this.serverPortPanel.SuspendLayout();
            this.privateSdsPanel.SuspendLayout();
            this.garvatecSdsPanel.SuspendLayout();
            this.testConnectionPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // chkUseSSL
            // 
            this.chkUseSSL.AutoSize = true;
            this.chkUseSSL.Location = new System.Drawing.Point(50, 58);
            this.chkUseSSL.Name = "chkUseSSL";
            this.chkUseSSL.Size = new System.Drawing.Size(107, 17);
            this.chkUseSSL.TabIndex = 10;
            this.chkUseSSL.Text = "Connect Via SSL";
            this.toolTipGenerator.SetToolTip(this.chkUseSSL, "If checked, the connection will be encrypted with SSL.");
            this.chkUseSSL.UseVisualStyleBackColor = true;
            this.chkUseSSL.CheckedChanged += new System.EventHandler(this.chkUseSSL_CheckedChanged);
            // 
            // serverPortPanel
            // 
            this.serverPortPanel.Controls.Add(this.cboServerPort);
            this.serverPortPanel.Controls.Add(this.chkOverrideServerPort);
            this.serverPortPanel.Location = new System.Drawing.Point(50, 28);
            this.serverPortPanel.Name = "serverPortPanel";
            this.serverPortPanel.Size = new System.Drawing.Size(271, 24);
            this.serverPortPanel.TabIndex = 9;
            // 
            // cboServerPort
            // 
            this.cboServerPort.FormattingEnabled = true;
            this.cboServerPort.Location = new System.Drawing.Point(176, 1);
            this.cboServerPort.Name = "cboServerPort";
            this.cboServerPort.Size = new System.Drawing.Size(64, 21);
            this.cboServerPort.TabIndex = 1;
            this.toolTipGenerator.SetToolTip(this.cboServerPort, "The port to connect on (if not the standard port)");
            this.cboServerPort.TextChanged += new System.EventHandler(this.cboServerPort_TextUpdate);
            // 
            // chkOverrideServerPort
            // 
            this.chkOverrideServerPort.AutoSize = true;
            this.chkOverrideServerPort.Location = new System.Drawing.Point(0, 3);
            this.chkOverrideServerPort.Name = "chkOverrideServerPort";
            this.chkOverrideServerPort.Size = new System.Drawing.Size(170, 17);
            this.chkOverrideServerPort.TabIndex = 0;
            this.chkOverrideServerPort.Text = "Connect to the Server on Port:";
            this.toolTipGenerator.SetToolTip(this.chkOverrideServerPort, "Specify a TCP/IP port to use other than the default port for HTTP / HTTPS");
            this.chkOverrideServerPort.UseVisualStyleBackColor = true;
            this.chkOverrideServerPort.Resize += new System.EventHandler(this.chkOverrideServerPort_Resize);
            this.chkOverrideServerPort.CheckedChanged += new System.EventHandler(this.chkOverrideEmailPort_CheckedChanged);
            // 
            // btnSdsServerTest
            // 
            this.btnSdsServerTest.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSdsServerTest.Location = new System.Drawing.Point(132, 1);
            this.btnSdsServerTest.Name = "btnSdsServerTest";
            this.btnSdsServerTest.Size = new System.Drawing.Size(75, 23);
            this.btnSdsServerTest.TabIndex = 11;
            this.btnSdsServerTest.Text = "&Test";
            this.toolTipGenerator.SetToolTip(this.btnSdsServerTest, "Test the configuration information entered above");
            this.btnSdsServerTest.Click += new System.EventHandler(this.btnSdsServerTest_Click);
            // 
            // txtSdsServer
            // 
            this.txtSdsServer.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtSdsServer.Location = new System.Drawing.Point(50, 2);
            this.txtSdsServer.Name = "txtSdsServer";
            this.txtSdsServer.Size = new System.Drawing.Size(312, 20);
            this.txtSdsServer.TabIndex = 8;
            this.toolTipGenerator.SetToolTip(this.txtSdsServer, "The full DNS name of the Loupe Server.");
            this.txtSdsServer.TextChanged += new System.EventHandler(this.txtSdsServer_TextChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(3, 5);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(41, 13);
            this.label3.TabIndex = 7;
            this.label3.Text = "Server:";
            // 
            // privateSdsPanel
            // 
            this.privateSdsPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.privateSdsPanel.Controls.Add(this.txtAppPath);
            this.privateSdsPanel.Controls.Add(this.label1);
            this.privateSdsPanel.Controls.Add(this.label3);
            this.privateSdsPanel.Controls.Add(this.chkUseSSL);
            this.privateSdsPanel.Controls.Add(this.txtSdsServer);
            this.privateSdsPanel.Controls.Add(this.serverPortPanel);
            this.privateSdsPanel.Location = new System.Drawing.Point(17, 110);
            this.privateSdsPanel.Name = "privateSdsPanel";
            this.privateSdsPanel.Size = new System.Drawing.Size(365, 104);
            this.privateSdsPanel.TabIndex = 12;
            // 
            // txtAppPath
            // 
            this.txtAppPath.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtAppPath.Location = new System.Drawing.Point(50, 80);
            this.txtAppPath.Name = "txtAppPath";
            this.txtAppPath.Size = new System.Drawing.Size(312, 20);
            this.txtAppPath.TabIndex = 12;
            this.toolTipGenerator.SetToolTip(this.txtAppPath, "Optional.  The virtual directory on the server where the Server is installed.");
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(3, 83);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(32, 13);
            this.label1.TabIndex = 11;
            this.label1.Text = "Path:";
            // 
            // linkGarvatecSDS
            // 
            this.linkGarvatecSDS.ActiveLinkColor = System.Drawing.Color.Black;
            this.linkGarvatecSDS.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.linkGarvatecSDS.Location = new System.Drawing.Point(104, 55);
            this.linkGarvatecSDS.Name = "linkGarvatecSDS";
            this.linkGarvatecSDS.Size = new System.Drawing.Size(275, 30);
            this.linkGarvatecSDS.TabIndex = 15;
            this.linkGarvatecSDS.TabStop = true;
            this.linkGarvatecSDS.Text = "Find out more and sign up for a free trial account online in seconds";
            this.linkGarvatecSDS.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.linkGarvatecSDS.VisitedLinkColor = System.Drawing.Color.Blue;
            this.linkGarvatecSDS.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkGarvatecSDS_LinkClicked);
            // 
            // optUsePrivateSDS
            // 
            this.optUsePrivateSDS.AutoSize = true;
            this.optUsePrivateSDS.Location = new System.Drawing.Point(3, 87);
            this.optUsePrivateSDS.Name = "optUsePrivateSDS";
            this.optUsePrivateSDS.Size = new System.Drawing.Size(111, 17);
            this.optUsePrivateSDS.TabIndex = 14;
            this.optUsePrivateSDS.TabStop = true;
            this.optUsePrivateSDS.Text = "Use a private Server";
            this.optUsePrivateSDS.UseVisualStyleBackColor = true;
            this.optUsePrivateSDS.CheckedChanged += new System.EventHandler(this.optUsePrivateSDS_CheckedChanged);
            // 
            // optUseGarvatecSDS
            // 
            this.optUseGarvatecSDS.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.optUseGarvatecSDS.AutoSize = true;
            this.optUseGarvatecSDS.Location = new System.Drawing.Point(3, 3);
            this.optUseGarvatecSDS.Name = "optUseGarvatecSDS";
            this.optUseGarvatecSDS.Size = new System.Drawing.Size(166, 17);
            this.optUseGarvatecSDS.TabIndex = 13;
            this.optUseGarvatecSDS.TabStop = true;
            this.optUseGarvatecSDS.Text = "Use the Loupe Service";
            this.optUseGarvatecSDS.UseVisualStyleBackColor = true;
            this.optUseGarvatecSDS.CheckedChanged += new System.EventHandler(this.optUseGarvatecSDS_CheckedChanged);
            // 
            // garvatecSdsPanel
            // 
            this.garvatecSdsPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.garvatecSdsPanel.Controls.Add(this.txtCustomerName);
            this.garvatecSdsPanel.Controls.Add(this.label2);
            this.garvatecSdsPanel.Location = new System.Drawing.Point(18, 26);
            this.garvatecSdsPanel.Name = "garvatecSdsPanel";
            this.garvatecSdsPanel.Size = new System.Drawing.Size(364, 26);
            this.garvatecSdsPanel.TabIndex = 16;
            // 
            // txtCustomerName
            // 
            this.txtCustomerName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtCustomerName.Location = new System.Drawing.Point(89, 3);
            this.txtCustomerName.Name = "txtCustomerName";
            this.txtCustomerName.Size = new System.Drawing.Size(272, 20);
            this.txtCustomerName.TabIndex = 0;
            this.toolTipGenerator.SetToolTip(this.txtCustomerName, "The unique Loupe Service account name you established at www.GarvatecSoftware.co" +
                    "m.");
            this.txtCustomerName.TextChanged += new System.EventHandler(this.txtCustomerName_TextChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(2, 6);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(81, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Account Name:";
            // 
            // garvatecHelpProvider
            // 
            this.garvatecHelpProvider.HelpNamespace = "Garvatec.chm";
            // 
            // lblTestStatus
            // 
            this.lblTestStatus.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblTestStatus.AutoEllipsis = true;
            this.lblTestStatus.Location = new System.Drawing.Point(3, 6);
            this.lblTestStatus.Name = "lblTestStatus";
            this.lblTestStatus.Size = new System.Drawing.Size(132, 13);
            this.lblTestStatus.TabIndex = 17;
            this.lblTestStatus.Text = "<Test Status>";
            this.lblTestStatus.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // testConnectionPanel
            // 
            this.testConnectionPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.testConnectionPanel.Controls.Add(this.btnSdsServerTest);
            this.testConnectionPanel.Controls.Add(this.lblTestStatus);
            this.testConnectionPanel.Location = new System.Drawing.Point(172, 0);
            this.testConnectionPanel.Margin = new System.Windows.Forms.Padding(0);
            this.testConnectionPanel.Name = "testConnectionPanel";
            this.testConnectionPanel.Size = new System.Drawing.Size(210, 24);
            this.testConnectionPanel.TabIndex = 18;
            // 
            // UIConfigurationServerPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.testConnectionPanel);
            this.Controls.Add(this.garvatecSdsPanel);
            this.Controls.Add(this.linkGarvatecSDS);
            this.Controls.Add(this.optUsePrivateSDS);
            this.Controls.Add(this.optUseGarvatecSDS);
            this.Controls.Add(this.privateSdsPanel);
            this.Name = "UIConfigurationServerPage";
            this.Size = new System.Drawing.Size(386, 274);
            this.serverPortPanel.ResumeLayout(false);
            this.serverPortPanel.PerformLayout();
            this.privateSdsPanel.ResumeLayout(false);
            this.privateSdsPanel.PerformLayout();
            this.garvatecSdsPanel.ResumeLayout(false);
            this.garvatecSdsPanel.PerformLayout();
            this.testConnectionPanel.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.CheckBox chkUseSSL;
        private System.Windows.Forms.Panel serverPortPanel;
        private System.Windows.Forms.ComboBox cboServerPort;
        private System.Windows.Forms.CheckBox chkOverrideServerPort;
        private System.Windows.Forms.Button btnSdsServerTest;
        private System.Windows.Forms.TextBox txtSdsServer;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Panel privateSdsPanel;
        private System.Windows.Forms.TextBox txtAppPath;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.LinkLabel linkGarvatecSDS;
        private System.Windows.Forms.RadioButton optUsePrivateSDS;
        private System.Windows.Forms.RadioButton optUseGarvatecSDS;
        private System.Windows.Forms.Panel garvatecSdsPanel;
        private System.Windows.Forms.TextBox txtCustomerName;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ToolTip toolTipGenerator;
        private System.Windows.Forms.HelpProvider garvatecHelpProvider;
        private System.Windows.Forms.Label lblTestStatus;
        private System.Windows.Forms.Panel testConnectionPanel;
    }
}
