/*
 * Builds a read-only summary of one execution record for the executions pages. It merges the base
 * execution row with whichever detail records its mode code selects. Create first picks the detail
 * lookups by mode code and fills each field from the first detail record that supplies it. It then
 * checks the current user's task permissions and adjusts the title and permissions for the
 * specific mode. All setters are private, so Create is the only place an instance gets populated.
 */
using System;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.GeneralExecutions;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using static Privobex.Serialization.Persistence;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Executions;

internal sealed class BuildMasterExecutionInfo 
{
    /// <summary>
    /// Returns null when exec is null. Otherwise only the detail lookups matching the mode code
    /// run, and the rest stay null so the ?? chains below skip them.
    /// </summary>
    public static BuildMasterExecutionInfo Create(Executions_Extended exec, DB.Context db)
    {
        if (exec == null)
            return null;

        var buildExec = exec.ExecutionMode_Code == "B" ? db.Builds_GetPipelineStageTargetExecution(exec.Execution_Id) : null;
        var triggerExec = exec.ExecutionMode_Code == "T" ? db.Executions_GetBuildTriggerExecution(exec.Execution_Id) : null;
        // The deployment lookup runs in mode "S" or whenever a build record was found. Example: in
        // mode "B" with a build record whose PipelineStageDeploymentExecution_Id is 42, deployment
        // 42 is loaded. If that id is null, or the mode is "S", the execution's own id is used.
        var deployExec = buildExec is not null || exec.ExecutionMode_Code == "S" ? db.Executions_GetPipelineStageDeploymentExecution(buildExec?.PipelineStageDeploymentExecution_Id ?? exec.Execution_Id) : null;
        var hotfixExec = exec.ExecutionMode_Code == "H" ? db.Builds_GetBuildExecution(exec.Execution_Id) : null;

        // Creator and cancellation fields prefer the deployment record and fall back to the base
        // row. Release and build fields try the build record, then the deployment record, then the
        // hotfix record. The hotfix record supplies the plan name through its script name. Dates
        // are tagged with DateTimeKind.Utc.
        var summary = new BuildMasterExecutionInfo
        {
            Id = exec.Execution_Id,
            RunStateCode = exec.ExecutionRunState_Code,
            ModeCode = exec.ExecutionMode_Code,
            StatusCode = exec.ExecutionStatus_Code,
            StartDate = exec.Start_Date.SetKind(DateTimeKind.Utc),
            EndDate = exec.End_Date?.SetKind(DateTimeKind.Utc),
            CreatedOnDate = exec.CreatedOn_Date.SetKind(DateTimeKind.Utc),
            CreatedByUserName = deployExec?.CreatedBy_User_Name ?? exec.CreatedBy_User_Name,
            CanceledOnDate = (deployExec?.CanceledOn_Date ?? exec.CanceledOn_Date)?.SetKind(DateTimeKind.Utc),
            CanceledByUserName = deployExec?.CanceledBy_User_Name ?? exec.CanceledBy_User_Name,
            EnvironmentId = exec.Environment_Id,
            EnvironmentName = exec.Environment_Name,
            ApplicationId = exec.Application_Id,
            ApplicationName = exec.Application_Name,
            
            RepositoryMonitorId = triggerExec?.RepositoryMonitor_Id,
            RepositoryMonitorName = triggerExec?.RepositoryMonitor_Name,

            ReleaseName = buildExec?.Release_Name ?? deployExec?.Release_Name ?? hotfixExec?.Release_Name,
            ReleaseNumber = buildExec?.Release_Number ?? deployExec?.Release_Number ?? hotfixExec?.Release_Number,
            BuildNumber = buildExec?.Build_Number ?? deployExec?.Build_Number ?? hotfixExec?.Build_Number,
            PlanName = buildExec?.Plan_Name ?? triggerExec?.Plan_Name ?? hotfixExec?.Script_Name,
            BuildId = buildExec != null ? buildExec.Build_Id : (deployExec != null ? deployExec.Build_Id : (int?)(hotfixExec?.Build_Id)),
            PipelineName = buildExec?.Pipeline_Name ?? deployExec?.Pipeline_Name,
            PipelineStageName = buildExec?.PipelineStage_Name ?? deployExec?.PipelineStage_Name,

            CanCancel = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Executions_ManageExecution, applicationId: exec.Application_Id, environmentId: exec.Environment_Id),
            CanReExecute = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Executions_ManageExecution, applicationId: exec.Application_Id, environmentId: exec.Environment_Id),
            CanViewDebugLogs = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Executions_ViewDebugLogs, applicationId: exec.Application_Id, environmentId: exec.Environment_Id)
        };

        // Example: with stage name "Deploy" the title reads "Deploy Execution " plus the formatted
        // start date; without a stage name it is just "Execution " plus the date. Modes other than
        // B, H, D and M leave the title null.
        if (exec.ExecutionMode_Code == "B" || exec.ExecutionMode_Code == "H")
        {
            if (summary.PipelineStageName == null)
                summary.PageTitle = "Execution " + WUtil.FormatUtcDateTime(exec.Start_Date);
            else
                summary.PageTitle = summary.PipelineStageName + " Execution " + WUtil.FormatUtcDateTime(exec.Start_Date);
        }
        else if (exec.ExecutionMode_Code == "D")
        {
            summary.PageTitle = "Change Script Execution Status for " + exec.Application_Name;
            // Re-execution is turned off for this mode, while cancel uses the same permission
            // check applied in the initializer.
            summary.CanReExecute = false;
            summary.CanCancel = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Executions_ManageExecution, applicationId: exec.Application_Id, environmentId: exec.Environment_Id);
        }
        else if(exec.ExecutionMode_Code == "M")
        {
            // Reads the manual execution row and deserializes its stored configuration; when the
            // row is missing, a null configuration is passed to the deserializer.
            var manualExecution = DB.Executions_GetManualExecution(exec.Execution_Id);

            // The returned success flag is not checked, and the as-cast below yields null whenever
            // genericExec is not an IApplicationGeneralExecution.
            TryDeserializeFromPersistedObjectXml<GeneralExecution>(manualExecution?.Execution_Configuration, out var genericExec);

            // This overwrites the application id taken from the base row, so it becomes null when
            // the configuration carries no application.
            summary.ApplicationId = (genericExec as IApplicationGeneralExecution)?.ApplicationId;
            summary.CanReExecute = false;
            // Cancel is granted here without a permission check. The title is the execution type
            // name, or null when no manual row exists.
            summary.CanCancel = true;
            summary.PageTitle = manualExecution?.ExecutionType_Name;
        }

        return summary;
    }

    public int Id { get; private set; }
    public string RunStateCode { get; private set; }
    public string ModeCode { get; private set; }
    public string StatusCode { get; private set; }
    public DateTime StartDate { get; private set; }
    public DateTime? EndDate { get; private set; }
    public DateTime? CreatedOnDate { get; private set; }
    public string CreatedByUserName { get; private set; }
    public DateTime? CanceledOnDate { get; private set; }
    public string CanceledByUserName { get; private set; }
    public int? EnvironmentId { get; private set; }
    public string EnvironmentName { get; private set; }
    public int? ApplicationId { get; private set; }
    public string ApplicationName { get; private set; }
    public int? RepositoryMonitorId { get; private set; }
    public string RepositoryMonitorName { get; private set; }
    public string ReleaseName { get; private set; }
    public string ReleaseNumber { get; private set; }
    public string BuildNumber { get; private set; }
    public string PlanName { get; private set; }
    public int? BuildId { get; private set; }
    /// <summary>
    /// These members always return null for this summary.
    /// </summary>
    public string PackageSetNumber => null;
    public int? ProjectId => null;
    public string ProjectName => null;
    public int? RaftId => null;
    public int? JobId => null;
    public bool? DriftDetected => null;
    public string ServerName => null;
    public string ServerUrl => null;

    public bool CanViewDebugLogs { get; private set; }
    public bool CanCancel { get; private set; }
    public bool CanReExecute { get; private set; }
    public string PageTitle { get; private set; }
    public string PipelineStageName { get; private set; }
    public string PipelineName { get; private set; }
}
