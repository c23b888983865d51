namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "ServerRoles".</summary>
    public sealed partial class ServerRoles
    {
        public int ServerRole_Id { get; set; }
        public string ServerRole_Name { get; set; }
        public string ServerRole_Description { get; set; }
    }
}
