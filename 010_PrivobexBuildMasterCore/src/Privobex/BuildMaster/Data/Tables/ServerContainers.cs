/*
 * Records one container found on a server: its name, image name and digest, state name and status
 * text, an optional creation date, and the date the record was taken.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "ServerContainers".</summary>
    public sealed partial class ServerContainers
    {
        public int Server_Id { get; set; }
        public string Container_Name { get; set; }
        public string Image_Name { get; set; }
        public string Image_Digest { get; set; }
        public string State_Name { get; set; }
        public string Status_Text { get; set; }
        public DateTime? Created_Date { get; set; }
        public DateTime Recorded_Date { get; set; }
    }
}
