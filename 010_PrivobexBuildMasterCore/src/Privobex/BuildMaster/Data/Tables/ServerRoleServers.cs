namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "ServerRoleServers".</summary>
    public sealed partial class ServerRoleServers
    {
        public int ServerRole_Id { get; set; }
        public int Server_Id { get; set; }
    }
}
