using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "ExclusiveLocks".</summary>
    public sealed partial class ExclusiveLocks
    {
        public string Lock_Name { get; set; }
        public int Owner_Sequence { get; set; }
        public DateTime Acquired_Date { get; set; }
    }
}
