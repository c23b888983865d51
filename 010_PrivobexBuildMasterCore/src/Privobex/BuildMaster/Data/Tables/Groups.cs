namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "Groups".</summary>
    public sealed partial class Groups
    {
        public string Group_Name { get; set; }
    }
}
