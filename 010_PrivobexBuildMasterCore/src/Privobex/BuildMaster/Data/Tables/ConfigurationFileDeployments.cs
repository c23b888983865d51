/*
 * Holds one row of the ConfigurationFileDeployments table. Each row records which version of a
 * configuration file instance was deployed, where, when and by whom. It also holds optional
 * execution, server, environment, release and build ids.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "ConfigurationFileDeployments".</summary>
    public sealed partial class ConfigurationFileDeployments
    {
        public int ConfigurationFileDeployment_Id { get; set; }
        public int ConfigurationFile_Id { get; set; }
        public string Instance_Name { get; set; }
        /// <summary>
        /// Paired with ConfigurationFile_Id and Instance_Name, this gives the deployed version.
        /// </summary>
        public int Version_Number { get; set; }
        public int? Execution_Id { get; set; }
        public int? Server_Id { get; set; }
        public int? Environment_Id { get; set; }
        public int? Release_Id { get; set; }
        public int? Build_Id { get; set; }
        public string DeployedTo_Path { get; set; }
        public DateTime DeployedOn_Date { get; set; }
        public string DeployedBy_User_Name { get; set; }
    }
}
