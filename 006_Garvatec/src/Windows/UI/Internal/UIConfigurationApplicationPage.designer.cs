namespace Garvatec.Windows.UI.Internal
{
    partial class UIConfigurationApplicationPage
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
            this.lblFile = new System.Windows.Forms.Label();
            this.txtApplicationExecutable = new System.Windows.Forms.TextBox();
            this.btnApplicationBrowse = new System.Windows.Forms.Button();
            this.lblStatus = new System.Windows.Forms.Label();
            this.lblApplicationStatus = new System.Windows.Forms.Label();
            this.optRemoveGarvatec = new System.Windows.Forms.RadioButton();
            this.optEditConfiguration = new System.Windows.Forms.RadioButton();
            this.optAddConfiguration = new System.Windows.Forms.RadioButton();
            this.operationSelectionPanel = new System.Windows.Forms.Panel();
            this.toolTipGenerator = new System.Windows.Forms.ToolTip(this.components);
            this.operationSelectionPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblFile
            // 
            this.lblFile.AutoSize = true;
            this.lblFile.Location = new System.Drawing.Point(3, 5);
            this.lblFile.Name = "lblFile";
            this.lblFile.Size = new System.Drawing.Size(62, 13);
            this.lblFile.TabIndex = 0;
            this.lblFile.Text = ApplicationFileLabel;
            // 
            // txtApplicationExecutable
            // 
            this.txtApplicationExecutable.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtApplicationExecutable.Location = new System.Drawing.Point(71, 2);
            this.txtApplicationExecutable.Name = "txtApplicationExecutable";
            this.txtApplicationExecutable.ReadOnly = true;
            this.txtApplicationExecutable.Size = new System.Drawing.Size(324, 20);
            this.txtApplicationExecutable.TabIndex = 1;
            this.toolTipGenerator.SetToolTip(this.txtApplicationExecutable, "The application executable, configuration file, or Visual Studio project to work" +
                    " with");
            // 
            // btnApplicationBrowse
            // 
            this.btnApplicationBrowse.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnApplicationBrowse.Location = new System.Drawing.Point(401, 0);
            this.btnApplicationBrowse.Name = "btnApplicationBrowse";
            this.btnApplicationBrowse.Size = new System.Drawing.Size(31, 23);
            this.btnApplicationBrowse.TabIndex = 2;
            this.btnApplicationBrowse.Text = "...";
            this.toolTipGenerator.SetToolTip(this.btnApplicationBrowse, "Click to browse for the application to work with");
            this.btnApplicationBrowse.Click += new System.EventHandler(this.btnApplicationBrowse_Click);
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Location = new System.Drawing.Point(3, 47);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(40, 13);
            this.lblStatus.TabIndex = 3;
            this.lblStatus.Text = "Status:";
            // 
            // lblApplicationStatus
            // 
            this.lblApplicationStatus.AutoSize = true;
            this.lblApplicationStatus.Location = new System.Drawing.Point(68, 47);
            this.lblApplicationStatus.Name = "lblApplicationStatus";
            this.lblApplicationStatus.Size = new System.Drawing.Size(231, 13);
            this.lblApplicationStatus.TabIndex = 4;
            this.lblApplicationStatus.Text = "<Loupe Agent Installed | No Agent Detected>";
            // 
            // optRemoveGarvatec
            // 
            this.optRemoveGarvatec.AutoSize = true;
            this.optRemoveGarvatec.Location = new System.Drawing.Point(0, 68);
            this.optRemoveGarvatec.Name = "optRemoveGarvatec";
            this.optRemoveGarvatec.Size = new System.Drawing.Size(248, 17);
            this.optRemoveGarvatec.TabIndex = 7;
            this.optRemoveGarvatec.TabStop = true;
            this.optRemoveGarvatec.Text = "Remove the Loupe Agent from an application";
            this.optRemoveGarvatec.UseVisualStyleBackColor = true;
            this.optRemoveGarvatec.CheckedChanged += new System.EventHandler(this.optRemoveGarvatec_CheckedChanged);
            // 
            // optEditConfiguration
            // 
            this.optEditConfiguration.AutoSize = true;
            this.optEditConfiguration.Location = new System.Drawing.Point(0, 34);
            this.optEditConfiguration.Name = "optEditConfiguration";
            this.optEditConfiguration.Size = new System.Drawing.Size(282, 17);
            this.optEditConfiguration.TabIndex = 6;
            this.optEditConfiguration.TabStop = true;
            this.optEditConfiguration.Text = "Edit the Loupe Agent configuration for an application";
            this.optEditConfiguration.UseVisualStyleBackColor = true;
            this.optEditConfiguration.CheckedChanged += new System.EventHandler(this.optEditConfiguration_CheckedChanged);
            // 
            // optAddConfiguration
            // 
            this.optAddConfiguration.AutoSize = true;
            this.optAddConfiguration.Location = new System.Drawing.Point(0, 0);
            this.optAddConfiguration.Name = "optAddConfiguration";
            this.optAddConfiguration.Size = new System.Drawing.Size(216, 17);
            this.optAddConfiguration.TabIndex = 5;
            this.optAddConfiguration.TabStop = true;
            this.optAddConfiguration.Text = "Add the Loupe Agent to an application";
            this.optAddConfiguration.UseVisualStyleBackColor = true;
            this.optAddConfiguration.CheckedChanged += new System.EventHandler(this.optAddConfiguration_CheckedChanged);
            // 
            // operationSelectionPanel
            // 
            this.operationSelectionPanel.Controls.Add(this.optAddConfiguration);
            this.operationSelectionPanel.Controls.Add(this.optRemoveGarvatec);
            this.operationSelectionPanel.Controls.Add(this.optEditConfiguration);
            this.operationSelectionPanel.Location = new System.Drawing.Point(71, 80);
            this.operationSelectionPanel.Name = "operationSelectionPanel";
            this.operationSelectionPanel.Size = new System.Drawing.Size(361, 86);
            this.operationSelectionPanel.TabIndex = 8;
            // 
            // UIConfigurationApplicationPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.operationSelectionPanel);
            this.Controls.Add(this.lblApplicationStatus);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.btnApplicationBrowse);
            this.Controls.Add(this.txtApplicationExecutable);
            this.Controls.Add(this.lblFile);
            this.Name = "UIConfigurationApplicationPage";
            this.Size = new System.Drawing.Size(435, 189);
            this.operationSelectionPanel.ResumeLayout(false);
            this.operationSelectionPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label lblFile;
        private System.Windows.Forms.TextBox txtApplicationExecutable;
        private System.Windows.Forms.Button btnApplicationBrowse;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Label lblApplicationStatus;
        private System.Windows.Forms.RadioButton optRemoveGarvatec;
        private System.Windows.Forms.RadioButton optEditConfiguration;
        private System.Windows.Forms.RadioButton optAddConfiguration;
        private System.Windows.Forms.Panel operationSelectionPanel;
        private System.Windows.Forms.ToolTip toolTipGenerator;

    }
}
