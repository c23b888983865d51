/*
 * Carries one row of NodeMessages with a message body kept as raw bytes.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "NodeMessages".</summary>
    public sealed partial class NodeMessages
    {
        /// <summary>
        /// A long id, unlike the int ids elsewhere.
        /// </summary>
        public long NodeMessage_Id { get; set; }
        public int? ClusterNode_Id { get; set; }
        public byte[] Message_Bytes { get; set; }
        public DateTime Received_Date { get; set; }
    }
}
