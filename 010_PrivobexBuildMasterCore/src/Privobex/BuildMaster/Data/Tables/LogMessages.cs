/*
 * Carries one row of LogMessages: a category, an integer level, text, optional details and server,
 * and a logged date.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "LogMessages".</summary>
    public sealed partial class LogMessages
    {
        public int LogMessage_Id { get; set; }
        public string Category_Name { get; set; }
        public int Message_Level { get; set; }
        public string Message_Text { get; set; }
        /// <summary>
        /// Details as raw bytes.
        /// </summary>
        public byte[] Details_Bytes { get; set; }
        public int? Server_Id { get; set; }
        public DateTime Logged_Date { get; set; }
    }
}
