using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Garvatec.Analyst.Data;
using Garvatec.Server.Client;

namespace Garvatec.Windows.UI
{
    /// <summary>
    /// The main window: the live sessions of the live sessions client, each with its messages counted
    /// as far as the severity filter lets them through, and the messages of the selected session.
    /// </summary>
    internal class UILiveSessionView : Form
    {
        private static readonly LogMessageSeverity[] Severities =
        {
            LogMessageSeverity.Critical, LogMessageSeverity.Error, LogMessageSeverity.Warning,
            LogMessageSeverity.Information, LogMessageSeverity.Verbose
        };

        private readonly LiveSessionsClient m_Client;
        private readonly UILiveSessionViewUserPreferences m_Preferences;
        private readonly ComboBox m_SeverityFilter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
        private readonly CheckBox m_ShowDetails = new CheckBox { Text = "Show details", AutoSize = true };
        private readonly ListView m_Sessions = NewList("Application", "Host", "User", "Status", "Messages", "Shown");
        private readonly ListView m_Messages = NewList("Time", "Severity", "Category", "Caption", "Details");
        private readonly Timer m_RefreshTimer = new Timer { Interval = 1000 };

        public UILiveSessionView(LiveSessionsClient client)
        {
            m_Client = client;
            Text = "Garvatec Live Sessions";
            Size = new Size(900, 600);

            m_SeverityFilter.Items.AddRange(Array.ConvertAll(Severities, s => (object)s));
            FlowLayoutPanel toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32 };
            toolbar.Controls.Add(new Label { Text = "Severity:", AutoSize = true, Margin = new Padding(3, 8, 3, 3) });
            toolbar.Controls.Add(m_SeverityFilter);
            toolbar.Controls.Add(m_ShowDetails);

            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 200 };
            split.Panel1.Controls.Add(m_Sessions);
            split.Panel2.Controls.Add(m_Messages);
            Controls.Add(split);
            Controls.Add(toolbar);

            m_Preferences = new UILiveSessionViewUserPreferences(this);
            m_SeverityFilter.SelectedItem = m_Preferences.SeverityFilter;
            if (m_SeverityFilter.SelectedIndex < 0)
                m_SeverityFilter.SelectedItem = LogMessageSeverity.Verbose;
            m_ShowDetails.Checked = m_Preferences.ShowDetailsInGrid;

            m_SeverityFilter.SelectedIndexChanged += (sender, e) => RefreshView();
            m_ShowDetails.CheckedChanged += (sender, e) => RefreshView();
            m_Sessions.SelectedIndexChanged += (sender, e) => RefreshMessages();
            m_RefreshTimer.Tick += (sender, e) => RefreshView();

            m_Client.SyncObject = this;
            m_RefreshTimer.Start();
        }

        /// <summary>
        /// Copies what the window shows into its preferences before they are saved.
        /// </summary>
        public void SaveSettings()
        {
            m_Preferences.SeverityFilter = SeverityFilter;
            m_Preferences.ShowDetailsInGrid = m_ShowDetails.Checked;
        }

        private LogMessageSeverity SeverityFilter
        {
            get { return m_SeverityFilter.SelectedItem == null ? LogMessageSeverity.Verbose : (LogMessageSeverity)m_SeverityFilter.SelectedItem; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                m_RefreshTimer.Dispose();
            base.Dispose(disposing);
        }

        private static ListView NewList(params string[] columns)
        {
            ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
            foreach (string column in columns)
                list.Columns.Add(column, column == "Caption" || column == "Details" ? 220 : 110);
            return list;
        }

        private bool Passes(ILogMessage message)
        {
            return message.Severity <= SeverityFilter;
        }

        private void RefreshView()
        {
            m_Client.Refresh();

            HashSet<Guid> listed = new HashSet<Guid>();
            foreach (ISessionSummary summary in m_Client.Sessions)
            {
                listed.Add(summary.Id);
                LiveSession session = m_Client.FindLiveSession(summary.Id);
                int shown = 0;
                if (session != null)
                {
                    session.Connect();
                    foreach (ILogMessage message in session.GetMessageBuffer())
                    {
                        if (Passes(message))
                            shown++;
                    }
                }

                ListViewItem item = m_Sessions.Items[summary.Id.ToString()];
                if (item == null)
                {
                    item = new ListViewItem(new string[6]) { Name = summary.Id.ToString(), Tag = summary.Id };
                    m_Sessions.Items.Add(item);
                }
                SetTexts(item, summary.Application, summary.HostName, summary.FullyQualifiedUserName, summary.Status.ToString(),
                    summary.MessageCount.ToString(), shown.ToString());
            }

            for (int i = m_Sessions.Items.Count - 1; i >= 0; i--)
            {
                if (!listed.Contains((Guid)m_Sessions.Items[i].Tag))
                    m_Sessions.Items.RemoveAt(i);
            }

            RefreshMessages();
        }

        private void RefreshMessages()
        {
            m_Messages.Columns[4].Width = m_ShowDetails.Checked ? 300 : 0;
            m_Messages.BeginUpdate();
            m_Messages.Items.Clear();
            LiveSession session = m_Sessions.SelectedItems.Count == 0 ? null : m_Client.FindLiveSession((Guid)m_Sessions.SelectedItems[0].Tag);
            if (session != null)
            {
                foreach (ILogMessage message in session.GetMessageBuffer())
                {
                    if (!Passes(message))
                        continue;

                    m_Messages.Items.Add(new ListViewItem(new[]
                    {
                        message.Timestamp.LocalDateTime.ToLongTimeString(), message.Severity.ToString(), message.CategoryName,
                        message.Caption, m_ShowDetails.Checked ? message.Description : string.Empty
                    }));
                }
            }
            m_Messages.EndUpdate();
        }

        private static void SetTexts(ListViewItem item, params string[] texts)
        {
            for (int i = 0; i < texts.Length; i++)
            {
                if (item.SubItems[i].Text != texts[i])
                    item.SubItems[i].Text = texts[i];
            }
        }
    }
}
