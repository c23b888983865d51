namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "EnvironmentServers".</summary>
    public sealed partial class EnvironmentServers
    {
        public int Environment_Id { get; set; }
        public int Server_Id { get; set; }
    }
}
