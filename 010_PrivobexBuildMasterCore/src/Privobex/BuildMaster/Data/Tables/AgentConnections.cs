/*
 * Mirrors the AgentConnections columns one property per column, with no logic of its own.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "AgentConnections".</summary>
    public sealed partial class AgentConnections
    {
        public int AgentConnection_Id { get; set; }
        public string EndPoint_Text { get; set; }
        public DateTime Connected_Date { get; set; }
        /// <summary>
        /// Nullable, unlike Connected_Date, so a row can exist with no update time.
        /// </summary>
        public DateTime? Updated_Date { get; set; }
        public string ConnectionStatus_Code { get; set; }
        public string Message_Text { get; set; }
    }
}
