/*
 * A wizard page that lets the user choose whether sessions are sent to the server automatically,
 * whether sent session data is deleted, and whether data for every application in the product is
 * sent. Initialize keeps the configuration request. OnEnter copies the request's server settings
 * into the three checkboxes, and Store writes the checkbox states back to those same settings, so
 * both depend on Initialize having run first. Every checkbox change runs ValidateData, which greys
 * out the sub-options unless auto-send is checked and reports validity through SetNextEnabled.
 * SetNextEnabled raises IsValidChanged only on a real change.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

using Garvatec.Messaging;

namespace Garvatec.Windows.UI.Internal
{
    /// <summary>
    /// Offers configuration options for automatically sending sessions to the server
    /// </summary>
    internal class UIConfigurationAutoSendPage : UserControl, IUIWizardInputPage, IUIWizardPage
    {
        //our constructor
        public UIConfigurationAutoSendPage()
        {
            InitializeComponent();
            FormTools.ApplyOSFont(this); //fix our UI
            FormTools.FixHelpProviderPath(garvatecHelpProvider); //so F1 works in our dialog
        }

        /// <summary>
        /// Raised whenever the value of IsValid changes.  Only raised if the property truly
        /// changes.
        /// </summary>
        public event EventHandler IsValidChanged;

        public void Initialize(object requestData)
        {
            // A requestData of any other type leaves m_Request null, and OnEnter and Store would
            // then throw when they read its Configuration.
            m_Request = (requestData as ConfigurationRequest);
        }

        /// <summary>
        /// The title for this page
        /// </summary>
        public string Title
        {
            get
            {
                //we don't have a title image for this one, so we'll put the title in the title property
                return "Would you like to automatically submit sessions?";
            }
        }

        public string Instructions
        {
            get
            {
                return "The Agent can automatically stream session data back to the server in the background after they complete.";
            }
        }

        /// <summary>
        /// Called whenever the item is entered to give it a chance to set up or update its display, etc.
        /// </summary>
        public void OnEnter()
        {
            ServerConfiguration settings = m_Request.Configuration.Server;

            // Each assignment that changes a checkbox's state raises its CheckedChanged handler,
            // which already calls ValidateData.
            chkAutoSendSessions.Checked = settings.AutoSendSessions;
            chkPurgeSentSessions.Checked = settings.PurgeSentSessions;
            chkSendAllApplications.Checked = settings.SendAllApplications;

            // The explicit call still refreshes the panel and validity when no checkbox changed,
            // for example when the stored values match what the boxes already show.
            ValidateData();
        }

        /// <summary>
        /// Whether or not the information provided on this page is enough to enable the Next/Finish button (i.e. you could move forward)
        /// </summary>
        public bool IsValid
        {
            get
            {
                return m_NextEnabled;
            }
        }

        public void Store(ref bool cancel)
        {
            // This is the same ServerConfiguration object that OnEnter read, so the values land
            // directly in the request's configuration.
            ServerConfiguration settings = m_Request.Configuration.Server;

            settings.AutoSendSessions = chkAutoSendSessions.Checked;
            settings.PurgeSentSessions = chkPurgeSentSessions.Checked;
            settings.SendAllApplications = chkSendAllApplications.Checked;
        }

        /// <summary>
        /// Notify anyone interested that the value of the valid property changed.
        /// </summary>
        protected void OnIsValidChanged()
        {
            // Copying the delegate first means a handler removed after the null check cannot leave
            // a null delegate to be invoked.
            EventHandler localHandler = IsValidChanged;

            if (localHandler != null)
            {
                localHandler(this, new EventArgs());
            }
        }

        /// <summary>
        /// Pops up a Help window
        /// </summary>
        private void ActionTellMeMore()
        {
            // The Topic navigator opens the named HTML page inside the help file set as the
            // provider's HelpNamespace.
            System.Windows.Forms.Help.ShowHelp((Control)this, garvatecHelpProvider.HelpNamespace, HelpNavigator.Topic, "Hub_AutoSendOptions.html");
        }

        /// <summary>
        /// Re-evaluates data relevant to setting our enumerated properties
        /// </summary>
        private void ValidateData()
        {
            // Every combination of the checkboxes is acceptable, so the page always reports itself
            // as valid.
            bool valid = true;
            // Disabling the panel also disables the two child checkboxes without clearing them, so
            // Store still saves their last states.
            bool enabled = chkAutoSendSessions.Checked;

            // update item enabled states
            if (autoSubmitOptionsPanel.Enabled != enabled) autoSubmitOptionsPanel.Enabled = enabled;            

            // update our enumerated properties.
            SetNextEnabled(valid);
        }

        /// <summary>
        /// Updates our IsValid property and raises the property change event if it changes.  Tracked separately so that the
        /// Wizard can subscribe to the change event
        /// </summary>
        /// <param name="enabled"></param>
        private void SetNextEnabled(bool enabled)
        {
            // m_NextEnabled starts false, so the first ValidateData call from OnEnter switches it
            // to true and raises the event once. Later calls do nothing here.
            if (enabled == m_NextEnabled) return; //no change

            m_NextEnabled = enabled;
            OnIsValidChanged();
        }

        private void chkAutoSendSessions_CheckedChanged(object sender, EventArgs e)
        {
            ValidateData();
        }

        /// <summary>
        /// The result of ValidateData does not depend on this box or the purge box, but both
        /// handlers call it anyway.
        /// </summary>
        private void chkSendAllApplications_CheckedChanged(object sender, EventArgs e)
        {
            ValidateData();
        }

        private void chkPurgeSentSessions_CheckedChanged(object sender, EventArgs e)
        {
            ValidateData();
        }

        private void linkTellMeMore_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ActionTellMeMore();
        }

        string IUIWizardPage.Name
        {
            get
            {
                // This returns the control's Name, which InitializeComponent sets to the class
                // name.
                return this.Name;
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components owns the tooltip created in InitializeComponent, so it is released only
            // on an explicit dispose.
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
            this.chkAutoSendSessions = new System.Windows.Forms.CheckBox();
            this.chkPurgeSentSessions = new System.Windows.Forms.CheckBox();
            this.chkSendAllApplications = new System.Windows.Forms.CheckBox();
            this.autoSubmitOptionsPanel = new System.Windows.Forms.Panel();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.linkTellMeMore = new System.Windows.Forms.LinkLabel();
            this.garvatecHelpProvider = new System.Windows.Forms.HelpProvider();
            this.toolTipGenerator = new System.Windows.Forms.ToolTip(this.components);
            this.autoSubmitOptionsPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // chkAutoSendSessions
            // 
            this.chkAutoSendSessions.AutoSize = true;
            this.chkAutoSendSessions.Location = new System.Drawing.Point(7, 6);
            this.chkAutoSendSessions.Name = "chkAutoSendSessions";
            this.chkAutoSendSessions.Size = new System.Drawing.Size(167, 17);
            this.chkAutoSendSessions.TabIndex = 0;
            this.chkAutoSendSessions.Text = "Automatically submit sessions ";
            this.chkAutoSendSessions.UseVisualStyleBackColor = true;
            this.chkAutoSendSessions.CheckedChanged += new System.EventHandler(this.chkAutoSendSessions_CheckedChanged);
            // 
            // chkPurgeSentSessions
            // 
            this.chkPurgeSentSessions.AutoSize = true;
            this.chkPurgeSentSessions.Location = new System.Drawing.Point(26, 108);
            this.chkPurgeSentSessions.Name = "chkPurgeSentSessions";
            this.chkPurgeSentSessions.Size = new System.Drawing.Size(169, 17);
            this.chkPurgeSentSessions.TabIndex = 1;
            this.chkPurgeSentSessions.Text = "Delete session data once sent";
            this.chkPurgeSentSessions.UseVisualStyleBackColor = true;
            this.chkPurgeSentSessions.CheckedChanged += new System.EventHandler(this.chkPurgeSentSessions_CheckedChanged);
            // 
            // chkSendAllApplications
            // 
            this.chkSendAllApplications.AutoSize = true;
            this.chkSendAllApplications.Location = new System.Drawing.Point(26, 36);
            this.chkSendAllApplications.Name = "chkSendAllApplications";
            this.chkSendAllApplications.Size = new System.Drawing.Size(231, 17);
            this.chkSendAllApplications.TabIndex = 2;
            this.chkSendAllApplications.Text = "Send data for all applications in this product";
            this.chkSendAllApplications.UseVisualStyleBackColor = true;
            this.chkSendAllApplications.CheckedChanged += new System.EventHandler(this.chkSendAllApplications_CheckedChanged);
            // 
            // autoSubmitOptionsPanel
            // 
            this.autoSubmitOptionsPanel.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            this.autoSubmitOptionsPanel.Controls.Add(this.label2);
            this.autoSubmitOptionsPanel.Controls.Add(this.label1);
            this.autoSubmitOptionsPanel.Controls.Add(this.chkPurgeSentSessions);
            this.autoSubmitOptionsPanel.Controls.Add(this.chkSendAllApplications);
            this.autoSubmitOptionsPanel.Location = new System.Drawing.Point(22, 29);
            this.autoSubmitOptionsPanel.Margin = new System.Windows.Forms.Padding(0);
            this.autoSubmitOptionsPanel.Name = "autoSubmitOptionsPanel";
            this.autoSubmitOptionsPanel.Size = new System.Drawing.Size(349, 136);
            this.autoSubmitOptionsPanel.TabIndex = 3;
            // 
            // label2
            // 
            this.label2.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            this.label2.Location = new System.Drawing.Point(0, 72);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(346, 33);
            this.label2.TabIndex = 4;
            this.label2.Text = "The agent can automatically remove session data files once they\'ve been sent to m" +
                "inimize disk space in use.";
            // 
            // label1
            // 
            this.label1.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            this.label1.Location = new System.Drawing.Point(0, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(346, 33);
            this.label1.TabIndex = 3;
            this.label1.Text = "If this application is part of a product family using Loupe, you should consider " +
                "allowing the agent to submit data for the entire product family.";
            // 
            // linkTellMeMore
            // 
            this.linkTellMeMore.AutoSize = true;
            this.linkTellMeMore.Location = new System.Drawing.Point(22, 177);
            this.linkTellMeMore.Name = "linkTellMeMore";
            this.linkTellMeMore.Size = new System.Drawing.Size(163, 13);
            this.linkTellMeMore.TabIndex = 5;
            this.linkTellMeMore.TabStop = true;
            this.linkTellMeMore.Text = "Tell me more about these options";
            this.linkTellMeMore.VisitedLinkColor = System.Drawing.Color.Blue;
            this.linkTellMeMore.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkTellMeMore_LinkClicked);
            // 
            // garvatecHelpProvider
            // 
            this.garvatecHelpProvider.HelpNamespace = "Garvatec.chm";
            // 
            // UIConfigurationAutoSendPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.linkTellMeMore);
            this.Controls.Add(this.autoSubmitOptionsPanel);
            this.Controls.Add(this.chkAutoSendSessions);
            this.Name = "UIConfigurationAutoSendPage";
            this.Size = new System.Drawing.Size(380, 232);
            this.autoSubmitOptionsPanel.ResumeLayout(false);
            this.autoSubmitOptionsPanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        /// <summary>
        /// Set by Initialize and read by OnEnter and Store.
        /// </summary>
        private ConfigurationRequest m_Request;
        /// <summary>
        /// Backing value for IsValid, and changed only through SetNextEnabled so that the change
        /// event stays accurate.
        /// </summary>
        private bool m_NextEnabled;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.CheckBox chkAutoSendSessions;
        private System.Windows.Forms.CheckBox chkPurgeSentSessions;
        private System.Windows.Forms.CheckBox chkSendAllApplications;
        private System.Windows.Forms.Panel autoSubmitOptionsPanel;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.LinkLabel linkTellMeMore;
        private System.Windows.Forms.HelpProvider garvatecHelpProvider;
        private System.Windows.Forms.ToolTip toolTipGenerator;
    }
}
