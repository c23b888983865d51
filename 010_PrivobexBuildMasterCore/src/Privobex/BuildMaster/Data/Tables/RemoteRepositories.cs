using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "RemoteRepositories".</summary>
    public sealed partial class RemoteRepositories
    {
        public int SecureResource_Id { get; set; }
        public DateTime LastUpdated_Date { get; set; }
    }
}
