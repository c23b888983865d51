/*
 * Gives each secured task a fixed number. The admin tasks are 1 and 2, and each later heading
 * takes its own block of ten (Applications 10–12 through Monitors 150–151), so a task's tens digit
 * shows its heading.
 */
namespace Privobex.Security
{
    /// <summary>
    /// The built-in tasks that roles grant and pages require, named Heading_Name; each value is the
    /// task's Task_Id in the Tasks table (seeded by SqlScripts/0790_Tasks.sql).
    /// </summary>
    public enum BuildMasterSecuredTask
    {
        /// <summary>
        /// The numbers must not change. TaskChecker.FindPrivilege compares (int)task.Task with each
        /// role's stored Task_Id, and GetEffectivePrivileges casts stored Task_Ids back to this
        /// enum, so renumbering would change which grants and denies match.
        /// </summary>
        Admin_ConfigureBuildMaster = 1,
        Admin_ManageSecurity = 2,

        Applications_ViewApplication = 10,
        Applications_ManageApplication = 11,
        Applications_CreateApplication = 12,

        Builds_ViewBuild = 20,
        Builds_CreateBuild = 21,
        Builds_ManageBuild = 22,
        Builds_DeployBuild = 23,

        Releases_ViewRelease = 30,
        Releases_ManageRelease = 31,

        Pipelines_ViewPipeline = 40,
        Pipelines_ManagePipeline = 41,

        Executions_ViewExecution = 50,
        Executions_ManageExecution = 51,
        Executions_ViewDebugLogs = 52,

        Infrastructure_ViewInfrastructure = 60,
        Infrastructure_ManageInfrastructure = 61,

        Credentials_ViewCredentials = 70,
        Credentials_ManageCredentials = 71,
        Credentials_ViewPasswords = 72,

        Variables_ManageGlobalVariables = 80,

        ConfigurationFiles_ViewConfigurationFiles = 90,
        ConfigurationFiles_ManageConfigurationFiles = 91,
        ConfigurationFiles_DeployConfigurationFiles = 92,

        Scripts_ViewScripts = 100,
        Scripts_ManageScripts = 101,

        Rafts_ViewRafts = 110,
        Rafts_ManageRafts = 111,

        DatabaseChangeScripts_ViewChangeScripts = 120,
        DatabaseChangeScripts_ManageChangeScripts = 121,
        DatabaseChangeScripts_ExecuteChangeScripts = 122,

        Issues_ViewIssues = 130,
        Issues_ManageIssues = 131,

        Connections_ViewConnections = 140,
        Connections_ManageConnections = 141,

        Monitors_ViewMonitors = 150,
        Monitors_ManageMonitors = 151,
    }
}
