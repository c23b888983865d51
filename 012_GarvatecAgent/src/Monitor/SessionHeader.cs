/*
 * Builds the short session description sent to the live monitor server, either copied from a
 * SessionSummary or parsed back from text. ToText writes the properties as "H" lines through
 * PlainText, and FromText reads such lines back into a new header. FromSummary leaves HasData
 * false.
 */
using System;
using System.IO;
using Garvatec.Analyst.Data;

namespace Garvatec.Monitor
{
    /// <summary>
    /// The short description of a session that agents send to the live monitor server.
    /// </summary>
    public sealed class SessionHeader
    {
        public Guid Id { get; set; }
        public SessionStatus Status { get; set; }
        public bool HasData { get; set; }
        public string Product { get; set; }
        public string Application { get; set; }
        public Version ApplicationVersion { get; set; }
        public string Caption { get; set; }
        public string HostName { get; set; }
        public string UserName { get; set; }
        public string UserDomainName { get; set; }
        public DateTimeOffset StartDateTime { get; set; }
        public DateTimeOffset EndDateTime { get; set; }
        public int MessageCount { get; set; }
        public int CriticalCount { get; set; }
        public int ErrorCount { get; set; }
        public int WarningCount { get; set; }

        /// <summary>
        /// Copies only the identifying fields, times and counts; the process, OS and runtime
        /// details of the summary are not carried over.
        /// </summary>
        internal static SessionHeader FromSummary(SessionSummary summary)
        {
            return new SessionHeader
            {
                Id = summary.Id,
                Status = summary.Status,
                Product = summary.Product,
                Application = summary.Application,
                ApplicationVersion = summary.ApplicationVersion,
                Caption = summary.Caption,
                HostName = summary.HostName,
                UserName = summary.UserName,
                UserDomainName = summary.UserDomainName,
                StartDateTime = summary.StartDateTime,
                EndDateTime = summary.EndDateTime,
                MessageCount = summary.MessageCount,
                CriticalCount = summary.CriticalCount,
                ErrorCount = summary.ErrorCount,
                WarningCount = summary.WarningCount
            };
        }

        internal string ToText()
        {
            StringWriter writer = new StringWriter();
            // Uses the same "H" property lines as the session file header.
            PlainText.WriteProperties(writer, "H", this);
            return writer.ToString();
        }

        internal static SessionHeader FromText(string text)
        {
            SessionHeader header = new SessionHeader();
            // Both line-break characters split the text and empty entries are dropped, so "\r\n"
            // endings and blank lines are skipped.
            foreach (string line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] fields = PlainText.Split(line);
                // The first field (the tag) is not checked. The second is the property name and
                // the third its value; a line with fewer than three fields throws.
                PlainText.ReadProperty(header, fields[1], fields[2]);
            }
            return header;
        }
    }
}
