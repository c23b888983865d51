/*
 * Carries a server role's name and description with a count of its servers and a count of its
 * environments.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "ServerRoles_Extended".</summary>
    public sealed partial class ServerRoles_Extended
    {
        public int ServerRole_Id { get; set; }
        public string ServerRole_Name { get; set; }
        public string ServerRole_Description { get; set; }
        public int Servers_Count { get; set; }
        public int Environments_Count { get; set; }
    }
}
