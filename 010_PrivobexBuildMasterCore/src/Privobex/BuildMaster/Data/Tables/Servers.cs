/*
 * Holds one server's columns. The partial classes in Servers.AgentDisplay.cs and
 * Servers.ServerInformation.cs turn Agent_Configuration into an agent display name and
 * ServerInformation_Xml into a ServerInformation object.
 */
using System;
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "Servers".</summary>
    public sealed partial class Servers
    {
        public int Server_Id { get; set; }
        public string Server_Name { get; set; }
        public string Agent_Configuration { get; set; }
        public string Agent_Version { get; set; }
        public string ServerStatus_Code { get; set; }
        public DateTime? ServerStatus_Date { get; set; }
        public string ServerInformation_Xml { get; set; }
        public YNIndicator Active_Indicator { get; set; }
        public YNIndicator Restricted_Indicator { get; set; }
        public YNIndicator LogServerErrors_Indicator { get; set; }
        /// <summary>
        /// Deletion is a Y/N value on the row, as in RaftItems.
        /// </summary>
        public YNIndicator Deleted_Indicator { get; set; }
    }
}
