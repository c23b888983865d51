namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "Roles".</summary>
    public sealed partial class Roles
    {
        public int Role_Id { get; set; }
        public string Role_Name { get; set; }
        public string Role_Description { get; set; }
    }
}
