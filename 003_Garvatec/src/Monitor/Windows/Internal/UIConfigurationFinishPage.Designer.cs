namespace Garvatec.Monitor.Windows.Internal
{
    partial class UIConfigurationFinishPage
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
            this.lblStaticMessage = new System.Windows.Forms.Label();
            this.txtResults = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // lblStaticMessage
            // 
            this.lblStaticMessage.AutoSize = true;
            this.lblStaticMessage.Location = new System.Drawing.Point(0, 4);
            this.lblStaticMessage.Name = "lblStaticMessage";
            this.lblStaticMessage.Size = new System.Drawing.Size(143, 13);
            this.lblStaticMessage.TabIndex = 5;
            this.lblStaticMessage.Text = "Configuration Being Updated";
            // 
            // txtResults
            // 
            this.txtResults.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txtResults.Location = new System.Drawing.Point(18, 32);
            this.txtResults.Multiline = true;
            this.txtResults.Name = "txtResults";
            this.txtResults.ReadOnly = true;
            this.txtResults.Size = new System.Drawing.Size(317, 139);
            this.txtResults.TabIndex = 6;
            // 
            // UIConfigurationFinishPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.txtResults);
            this.Controls.Add(this.lblStaticMessage);
            this.Name = "UIConfigurationFinishPage";
            this.Size = new System.Drawing.Size(355, 174);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label lblStaticMessage;
        private System.Windows.Forms.TextBox txtResults;
    }
}
