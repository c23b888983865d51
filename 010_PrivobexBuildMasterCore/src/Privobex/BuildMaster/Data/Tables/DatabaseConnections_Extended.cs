/*
 * Holds one row of the DatabaseConnections_Extended view: the DatabaseConnections columns plus the
 * application and environment names beside their nullable ids.
 */
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "DatabaseConnections_Extended".</summary>
    public sealed partial class DatabaseConnections_Extended
    {
        public int DatabaseConnection_Id { get; set; }
        public string DatabaseConnection_Name { get; set; }
        public string DatabaseConnection_Description { get; set; }
        public string DatabaseConnection_Configuration { get; set; }
        public int? Application_Id { get; set; }
        public string Application_Name { get; set; }
        public int? Environment_Id { get; set; }
        public string Environment_Name { get; set; }
        public int? ExecuteOn_Server_Id { get; set; }
        public YNIndicator RestrictEnvironment_Indicator { get; set; }
    }
}
