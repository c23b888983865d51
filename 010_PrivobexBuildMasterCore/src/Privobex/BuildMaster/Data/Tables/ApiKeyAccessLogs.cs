/*
 * Mirrors the ApiKeyAccessLogs columns one property per column, with no logic.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "ApiKeyAccessLogs".</summary>
    public sealed partial class ApiKeyAccessLogs
    {
        public int ApiKeyAccessLog_Id { get; set; }
        /// <summary>
        /// Nullable, so a logged request need not be tied to any key.
        /// </summary>
        public int? ApiKey_Id { get; set; }
        public DateTime Request_Date { get; set; }
        public string Request_Url { get; set; }
        public string Request_Method { get; set; }
        public string Request_Ip_Address { get; set; }
        /// <summary>
        /// Request and response bodies are kept as raw bytes, with no text encoding applied in this
        /// class.
        /// </summary>
        public byte[] Request_Body { get; set; }
        public int? Response_StatusCode { get; set; }
        public byte[] Response_Body { get; set; }
    }
}
