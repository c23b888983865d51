namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "UserGroups".</summary>
    public sealed partial class UserGroups
    {
        public string User_Name { get; set; }
        public string Group_Name { get; set; }
    }
}
