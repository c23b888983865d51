/*
 * Pairs a server role id with an environment's id and name.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "ServerRolesEnvironments_Merged".</summary>
    public sealed partial class ServerRolesEnvironments_Merged
    {
        public int ServerRole_Id { get; set; }
        public int Environment_Id { get; set; }
        public string Environment_Name { get; set; }
    }
}
