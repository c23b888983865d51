/*
 * Carries one view row pairing an environment and a server, each by id and name, with an
 * Active_Indicator of the YNIndicator type from Privobex.Data.
 */
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "EnvironmentServers_Extended".</summary>
    public sealed partial class EnvironmentServers_Extended
    {
        public int Environment_Id { get; set; }
        public string Environment_Name { get; set; }
        public int Server_Id { get; set; }
        public string Server_Name { get; set; }
        public YNIndicator Active_Indicator { get; set; }
    }
}
