/*
 * Holds one row of the ClusterNodes_Extended view: the ClusterNodes columns plus Live_Indicator.
 * GetMessengerEndpoint, in the class's other partial declaration, reads
 * MessengerEndpointAddress_Text and Node_Configuration.
 */
using System;
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "ClusterNodes_Extended".</summary>
    public sealed partial class ClusterNodes_Extended
    {
        public int ClusterNode_Id { get; set; }
        public string Node_Name { get; set; }
        public string NodeType_Code { get; set; }
        public string Node_Configuration { get; set; }
        /// <summary>
        /// GetMessengerEndpoint treats whitespace-only text as unset and falls back to the global
        /// endpoint. Otherwise it returns this value trimmed.
        /// </summary>
        public string MessengerEndpointAddress_Text { get; set; }
        public DateTime LastUpdated_Date { get; set; }
        public YNIndicator Primary_Indicator { get; set; }
        public YNIndicator Live_Indicator { get; set; }
    }
}
