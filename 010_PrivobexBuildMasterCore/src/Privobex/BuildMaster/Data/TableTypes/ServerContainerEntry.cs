using System;

namespace Privobex.BuildMaster.Data.TableTypes
{
    /// <summary>A container that a scan found running on a server, as passed to Servers_RecordRunningContainers.</summary>
    public sealed class ServerContainerEntry
    {
        public string Container_Name { get; set; }
        public DateTime? Created_Date { get; set; }
        public string Image_Digest { get; set; }
        public string Image_Name { get; set; }
        public string State_Name { get; set; }
        public string Status_Text { get; set; }
    }
}
