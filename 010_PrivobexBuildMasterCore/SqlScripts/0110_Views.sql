-- The views behind the row shapes named *_Extended, *_Slim, *_Related and the like: a table
-- with the names of what its keys refer to, and the latest or furthest state where one is read.

CREATE VIEW "Applications_Extended" AS
SELECT a."Application_Id",
       a."Application_Name",
       a."Application_Description",
       a."ApplicationGroup_Id",
       ag."ApplicationGroup_Name",
       a."Raft_Id",
       r."Raft_Name",
       a."BuildNumber_Scheme_Name",
       a."ReleaseNumber_Scheme_Name",
       a."ApplicationConfiguration_Xml",
       a."Active_Indicator"
  FROM "Applications" a
  LEFT JOIN "ApplicationGroups" ag ON ag."ApplicationGroup_Id" = a."ApplicationGroup_Id"
  LEFT JOIN "Rafts" r ON r."Raft_Id" = a."Raft_Id";

CREATE VIEW "Deployables_Extended" AS
SELECT d."Deployable_Id",
       d."Deployable_Name",
       d."Application_Id",
       a."Application_Name",
       (SELECT COUNT(*) FROM "DeployableDependencies" dd WHERE dd."Deployable_Id" = d."Deployable_Id")::INT AS "Dependencies_Count",
       (SELECT COUNT(*) FROM "DeployableDependencies" dd WHERE dd."DependsOn_Deployable_Id" = d."Deployable_Id")::INT AS "Dependants_Count"
  FROM "Deployables" d
  JOIN "Applications" a ON a."Application_Id" = d."Application_Id";

CREATE VIEW "DeployablesImported_Extended" AS
SELECT i."Application_Id",
       d."Deployable_Id",
       d."Deployable_Name",
       d."Application_Id" AS "ImportedFrom_Application_Id",
       a."Application_Name" AS "ImportedFrom_Application_Name"
  FROM "ApplicationImportedDeployables" i
  JOIN "Deployables" d ON d."Deployable_Id" = i."Deployable_Id"
  JOIN "Applications" a ON a."Application_Id" = d."Application_Id";

CREATE VIEW "Environments_Extended" AS
SELECT e."Environment_Id",
       e."Environment_Name",
       e."Environment_Description",
       e."Parent_Environment_Id",
       p."Environment_Name" AS "Parent_Environment_Name",
       e."Display_Sequence"
  FROM "Environments" e
  LEFT JOIN "Environments" p ON p."Environment_Id" = e."Parent_Environment_Id";

CREATE VIEW "EnvironmentServers_Extended" AS
SELECT es."Environment_Id",
       e."Environment_Name",
       es."Server_Id",
       s."Server_Name",
       s."Active_Indicator"
  FROM "EnvironmentServers" es
  JOIN "Environments" e ON e."Environment_Id" = es."Environment_Id"
  JOIN "Servers" s ON s."Server_Id" = es."Server_Id";

CREATE VIEW "ServerRoles_Extended" AS
SELECT sr."ServerRole_Id",
       sr."ServerRole_Name",
       sr."ServerRole_Description",
       (SELECT COUNT(*) FROM "ServerRoleServers" rs WHERE rs."ServerRole_Id" = sr."ServerRole_Id")::INT AS "Servers_Count",
       (SELECT COUNT(DISTINCT es."Environment_Id") FROM "ServerRoleServers" rs JOIN "EnvironmentServers" es ON es."Server_Id" = rs."Server_Id"
         WHERE rs."ServerRole_Id" = sr."ServerRole_Id")::INT AS "Environments_Count"
  FROM "ServerRoles" sr;

CREATE VIEW "ServerRolesEnvironments_Merged" AS
SELECT DISTINCT rs."ServerRole_Id",
       e."Environment_Id",
       e."Environment_Name"
  FROM "ServerRoleServers" rs
  JOIN "EnvironmentServers" es ON es."Server_Id" = rs."Server_Id"
  JOIN "Environments" e ON e."Environment_Id" = es."Environment_Id";

-- A node is live while its last heartbeat is newer than Service.FailoverStaleTimer minutes (5 unless set).
CREATE VIEW "ClusterNodes_Extended" AS
SELECT n."ClusterNode_Id",
       n."Node_Name",
       n."NodeType_Code",
       n."Node_Configuration",
       n."MessengerEndpointAddress_Text",
       n."LastUpdated_Date",
       n."Primary_Indicator",
       CASE WHEN n."LastUpdated_Date" > (NOW() AT TIME ZONE 'UTC')
                 - make_interval(mins => COALESCE((SELECT NULLIF(c."Value_Text", '')::INT FROM "Configuration" c WHERE c."Key_Name" = 'Service.FailoverStaleTimer'), 5))
            THEN 'Y' ELSE 'N' END::"YNINDICATOR" AS "Live_Indicator"
  FROM "ClusterNodes" n;

CREATE VIEW "Roles_Extended" AS
SELECT r."Role_Id",
       r."Role_Name",
       r."Role_Description",
       CASE WHEN EXISTS (SELECT 1 FROM "RoleTasks" rt JOIN "Tasks" t ON t."Task_Id" = rt."Task_Id"
                          WHERE rt."Role_Id" = r."Role_Id" AND t."Application_Scopeable_Indicator" = 'N') THEN 'N' ELSE 'Y' END::"YNINDICATOR" AS "Application_Scopeable_Indicator",
       CASE WHEN EXISTS (SELECT 1 FROM "RoleTasks" rt JOIN "Tasks" t ON t."Task_Id" = rt."Task_Id"
                          WHERE rt."Role_Id" = r."Role_Id" AND t."Environment_Scopeable_Indicator" = 'N') THEN 'N' ELSE 'Y' END::"YNINDICATOR" AS "Environment_Scopeable_Indicator"
  FROM "Roles" r;

CREATE VIEW "RoleTasks_Extended" AS
SELECT rt."Role_Id",
       r."Role_Name",
       rt."Task_Id",
       t."Task_Name",
       t."Task_Description",
       t."Application_Scopeable_Indicator",
       t."Environment_Scopeable_Indicator"
  FROM "RoleTasks" rt
  JOIN "Roles" r ON r."Role_Id" = rt."Role_Id"
  JOIN "Tasks" t ON t."Task_Id" = rt."Task_Id";

CREATE VIEW "Privileges_Extended" AS
SELECT p."Privilege_Id",
       p."PrincipalType_Code",
       p."Principal_Name",
       p."Role_Id",
       r."Role_Name",
       p."ApplicationGroup_Id",
       ag."ApplicationGroup_Name",
       p."Application_Id",
       a."Application_Name",
       p."Environment_Id",
       e."Environment_Name",
       p."PrivilegeType_Code"
  FROM "Privileges" p
  JOIN "Roles" r ON r."Role_Id" = p."Role_Id"
  LEFT JOIN "ApplicationGroups" ag ON ag."ApplicationGroup_Id" = p."ApplicationGroup_Id"
  LEFT JOIN "Applications" a ON a."Application_Id" = p."Application_Id"
  LEFT JOIN "Environments" e ON e."Environment_Id" = p."Environment_Id";

CREATE VIEW "ApiKeyAccessLogs_Extended" AS
SELECT l."ApiKeyAccessLog_Id",
       l."ApiKey_Id",
       k."ApiKey_Text",
       l."Request_Date",
       l."Request_Url",
       l."Request_Method",
       l."Request_Ip_Address",
       l."Request_Body",
       l."Response_StatusCode",
       l."Response_Body"
  FROM "ApiKeyAccessLogs" l
  LEFT JOIN "ApiKeys" k ON k."ApiKey_Id" = l."ApiKey_Id";

CREATE VIEW "Credentials_Extended" AS
SELECT c."Credential_Id",
       c."Credential_Name",
       c."Application_Id",
       a."Application_Name",
       c."Environment_Id",
       e."Environment_Name",
       c."LegacyResourceCredentialType_Name",
       c."Configuration_Xml",
       c."Comments_Text",
       c."AllowFunctionAccess_Indicator"
  FROM "Credentials" c
  LEFT JOIN "Applications" a ON a."Application_Id" = c."Application_Id"
  LEFT JOIN "Environments" e ON e."Environment_Id" = c."Environment_Id";

CREATE VIEW "CIServerBuilds_Extended" AS
SELECT b."SecureResource_Id",
       sr."SecureResource_Name",
       sr."Application_Id",
       b."Scope_Text",
       b."CIBuild_Id",
       b."CIBuild_Number",
       b."CIBuild_Url",
       b."CIBuild_Date",
       b."Status_Text",
       b."LastImported_Build_Id"
  FROM "CIServerBuilds" b
  JOIN "SecureResources" sr ON sr."SecureResource_Id" = b."SecureResource_Id";

CREATE VIEW "Releases_Slim" AS
SELECT r."Release_Id",
       r."Application_Id",
       r."Release_Number",
       r."Release_Name",
       r."Release_Sequence",
       r."Pipeline_Name",
       r."ReleaseTemplate_Name",
       r."ReleaseStatus_Name",
       (SELECT MAX(t."End_Date") FROM "ReleaseTargetDates" t WHERE t."Release_Id" = r."Release_Id") AS "Target_Date",
       r."CreatedOn_Date",
       r."GitRepository_Name",
       r."GitBranch_Name",
       r."CIProject_Name",
       r."CIScope_Name"
  FROM "Releases" r;

CREATE VIEW "ReleaseTargetDates_Extended" AS
SELECT t."ReleaseTargetDate_Id",
       t."Release_Id",
       r."Release_Number",
       r."Release_Name",
       r."Pipeline_Name",
       r."Application_Id",
       a."Application_Name",
       t."Target_Name",
       t."Start_Date",
       t."End_Date"
  FROM "ReleaseTargetDates" t
  JOIN "Releases" r ON r."Release_Id" = t."Release_Id"
  JOIN "Applications" a ON a."Application_Id" = r."Application_Id";

CREATE VIEW "ReleaseNotes_Extended" AS
SELECT n."Release_Id",
       n."ReleaseNote_Sequence",
       n."Build_Id",
       b."Build_Number",
       n."Notes_Text",
       n."CreatedOn_Date",
       n."CreatedBy_User_Name"
  FROM "ReleaseNotes" n
  LEFT JOIN "Builds" b ON b."Build_Id" = n."Build_Id";

CREATE VIEW "ReleaseDeployables_Extended" AS
SELECT rd."Release_Id",
       r."Release_Number",
       r."Application_Id",
       rd."Deployable_Id",
       d."Deployable_Name",
       rd."InclusionType_Code",
       d."Application_Id" AS "Referenced_Application_Id",
       a."Application_Name" AS "Referenced_Application_Name",
       rd."Referenced_Release_Number",
       rr."Release_Name" AS "Referenced_Release_Name"
  FROM "ReleaseDeployables" rd
  JOIN "Releases" r ON r."Release_Id" = rd."Release_Id"
  JOIN "Deployables" d ON d."Deployable_Id" = rd."Deployable_Id"
  JOIN "Applications" a ON a."Application_Id" = d."Application_Id"
  LEFT JOIN "Releases" rr ON rr."Application_Id" = d."Application_Id" AND rr."Release_Number" = rd."Referenced_Release_Number";

CREATE VIEW "Executions_Extended" AS
SELECT x."Execution_Id",
       x."ExecutionMode_Code",
       x."ExecutionRunState_Code",
       x."ExecutionStatus_Code",
       x."Application_Id",
       a."Application_Name",
       a."ApplicationGroup_Id",
       x."Environment_Id",
       e."Environment_Name",
       x."ClusterNode_Id",
       x."Overridden_Execution_Id",
       x."HighAvailability_Indicator",
       x."CreatedOn_Date",
       x."CreatedBy_User_Name",
       x."Start_Date",
       x."End_Date",
       x."CanceledOn_Date",
       x."CanceledBy_User_Name"
  FROM "Executions" x
  LEFT JOIN "Applications" a ON a."Application_Id" = x."Application_Id"
  LEFT JOIN "Environments" e ON e."Environment_Id" = x."Environment_Id";

CREATE VIEW "PipelineStageTargetExecutions_Extended" AS
SELECT x."Execution_Id",
       t."Promotion_Id",
       t."PipelineStageDeploymentExecution_Id",
       t."PipelineStageTarget_Index",
       t."Plan_Name",
       p."PipelineStage_Name",
       p."PromotionStatus_Name",
       p."Promoted_Date",
       b."Build_Id",
       b."Build_Number",
       b."Pipeline_Name",
       b."Application_Id",
       a."Application_Name",
       a."ApplicationGroup_Id",
       b."Release_Id",
       r."Release_Number",
       r."Release_Name",
       x."Environment_Id",
       e."Environment_Name",
       x."ExecutionRunState_Code",
       x."ExecutionStatus_Code",
       x."CreatedOn_Date",
       x."CreatedBy_User_Name",
       x."Start_Date" AS "ExecutionStart_Date",
       x."End_Date" AS "ExecutionEnded_Date",
       x."CanceledOn_Date",
       x."CanceledBy_User_Name"
  FROM "PipelineStageTargetExecutions" t
  JOIN "Executions" x ON x."Execution_Id" = t."Execution_Id"
  JOIN "BuildPromotions" p ON p."Promotion_Id" = t."Promotion_Id"
  JOIN "Builds" b ON b."Build_Id" = p."Build_Id"
  JOIN "Applications" a ON a."Application_Id" = b."Application_Id"
  LEFT JOIN "Releases" r ON r."Release_Id" = b."Release_Id"
  LEFT JOIN "Environments" e ON e."Environment_Id" = x."Environment_Id";

CREATE VIEW "PipelineStageDeploymentExecutions_Extended" AS
SELECT x."Execution_Id",
       d."Promotion_Id",
       p."PipelineStage_Name",
       p."PromotionStatus_Name",
       b."Build_Id",
       b."Build_Number",
       b."Pipeline_Name",
       b."Application_Id",
       a."Application_Name",
       b."Release_Id",
       r."Release_Number",
       r."Release_Name",
       x."ExecutionRunState_Code",
       x."ExecutionStatus_Code",
       x."CreatedOn_Date",
       x."CreatedBy_User_Name",
       x."Start_Date" AS "ExecutionStart_Date",
       x."End_Date" AS "ExecutionEnded_Date",
       x."CanceledOn_Date",
       x."CanceledBy_User_Name"
  FROM "PipelineStageDeploymentExecutions" d
  JOIN "Executions" x ON x."Execution_Id" = d."Execution_Id"
  JOIN "BuildPromotions" p ON p."Promotion_Id" = d."Promotion_Id"
  JOIN "Builds" b ON b."Build_Id" = p."Build_Id"
  JOIN "Applications" a ON a."Application_Id" = b."Application_Id"
  LEFT JOIN "Releases" r ON r."Release_Id" = b."Release_Id";

CREATE VIEW "BuildCompletionExecutions_Extended" AS
SELECT x."Execution_Id",
       c."Build_Id",
       c."BuildStatus_Name",
       b."Build_Number",
       b."Pipeline_Name",
       b."Application_Id",
       a."Application_Name",
       b."Release_Id",
       r."Release_Number",
       r."Release_Name",
       x."ExecutionRunState_Code",
       x."ExecutionStatus_Code",
       x."CreatedOn_Date",
       x."Start_Date" AS "ExecutionStart_Date",
       x."End_Date" AS "ExecutionEnded_Date",
       x."CanceledOn_Date"
  FROM "BuildCompletionExecutions" c
  JOIN "Executions" x ON x."Execution_Id" = c."Execution_Id"
  JOIN "Builds" b ON b."Build_Id" = c."Build_Id"
  JOIN "Applications" a ON a."Application_Id" = b."Application_Id"
  LEFT JOIN "Releases" r ON r."Release_Id" = b."Release_Id";

CREATE VIEW "BuildExecutions_Extended" AS
SELECT x."Execution_Id",
       be."Build_Id",
       be."Script_Name",
       be."Server_Id",
       b."Build_Number",
       b."Application_Id",
       a."Application_Name",
       b."Release_Id",
       r."Release_Number",
       r."Release_Name",
       x."ExecutionRunState_Code",
       x."ExecutionStatus_Code",
       x."CreatedOn_Date",
       x."Start_Date" AS "ExecutionStart_Date",
       x."End_Date" AS "ExecutionEnded_Date",
       x."CanceledOn_Date"
  FROM "BuildExecutions" be
  JOIN "Executions" x ON x."Execution_Id" = be."Execution_Id"
  JOIN "Builds" b ON b."Build_Id" = be."Build_Id"
  JOIN "Applications" a ON a."Application_Id" = b."Application_Id"
  LEFT JOIN "Releases" r ON r."Release_Id" = b."Release_Id";

CREATE VIEW "BuildTriggerExecutions_Extended" AS
SELECT x."Execution_Id",
       t."Plan_Name",
       t."RepositoryMonitor_Id",
       m."RepositoryMonitor_Name",
       m."ReleaseNumberFilter_Text",
       t."ResourceMonitor_Id",
       t."Branch_Name",
       x."Application_Id",
       a."Application_Name",
       COALESCE(a."ApplicationGroup_Id", m."ApplicationGroup_Id") AS "ApplicationGroup_Id"
  FROM "BuildTriggerExecutions" t
  JOIN "Executions" x ON x."Execution_Id" = t."Execution_Id"
  LEFT JOIN "RepositoryMonitors" m ON m."RepositoryMonitor_Id" = t."RepositoryMonitor_Id"
  LEFT JOIN "Applications" a ON a."Application_Id" = x."Application_Id";

CREATE VIEW "EventListenerExecutions_Extended" AS
SELECT x."Execution_Id",
       l."EventListener_Id",
       l."EventOccurrence_Id",
       l."PlanText_Bytes",
       x."ExecutionRunState_Code",
       x."ExecutionStatus_Code",
       x."CreatedOn_Date",
       x."Start_Date" AS "ExecutionStart_Date",
       x."End_Date" AS "ExecutionEnded_Date",
       x."CanceledOn_Date",
       x."CanceledBy_User_Name"
  FROM "EventListenerExecutions" l
  JOIN "Executions" x ON x."Execution_Id" = l."Execution_Id";

CREATE VIEW "ManualExecutions_Extended" AS
SELECT x."Execution_Id",
       m."ExecutionType_Name",
       m."Execution_Configuration",
       x."ExecutionRunState_Code",
       x."ExecutionStatus_Code",
       x."CreatedOn_Date",
       x."Start_Date",
       x."End_Date"
  FROM "ManualExecutions" m
  JOIN "Executions" x ON x."Execution_Id" = m."Execution_Id";

CREATE VIEW "RetentionPolicyExecutions_Extended" AS
SELECT x."Execution_Id",
       rp."RetentionPolicy_Id",
       rp."Simulation_Indicator",
       x."ExecutionRunState_Code",
       x."ExecutionStatus_Code",
       x."Start_Date",
       x."End_Date"
  FROM "RetentionPolicyExecutions" rp
  JOIN "Executions" x ON x."Execution_Id" = rp."Execution_Id";

CREATE VIEW "DatabaseChangeScriptExecutions_Extended" AS
SELECT x."Execution_Id",
       d."DatabaseConnection_Id",
       c."DatabaseConnection_Name",
       d."ScriptIds_Csv",
       x."Application_Id",
       a."Application_Name",
       x."ExecutionRunState_Code",
       x."ExecutionStatus_Code",
       x."Start_Date",
       x."End_Date"
  FROM "DatabaseChangeScriptExecutions" d
  JOIN "Executions" x ON x."Execution_Id" = d."Execution_Id"
  JOIN "DatabaseConnections" c ON c."DatabaseConnection_Id" = d."DatabaseConnection_Id"
  LEFT JOIN "Applications" a ON a."Application_Id" = x."Application_Id";

CREATE VIEW "Executions_Related" AS
SELECT x."Execution_Id",
       x."ExecutionMode_Code",
       x."ExecutionRunState_Code",
       x."ExecutionStatus_Code",
       x."ClusterNode_Id",
       x."CreatedOn_Date",
       x."Start_Date",
       x."End_Date",
       x."CanceledOn_Date",
       COALESCE(b."Application_Id", x."Application_Id") AS "Application_Id",
       a."Application_Name",
       x."Environment_Id",
       b."Build_Id",
       b."Build_Number",
       b."Pipeline_Name",
       b."Release_Id",
       r."Release_Name",
       p."Promotion_Id",
       p."PipelineStage_Name",
       t."PipelineStageTarget_Index",
       COALESCE(t."Plan_Name", bt."Plan_Name") AS "Plan_Name",
       m."ExecutionType_Name" AS "ManualExecutionType_Name",
       m."Execution_Configuration" AS "ManualExecution_Configuration"
  FROM "Executions" x
  LEFT JOIN "PipelineStageTargetExecutions" t ON t."Execution_Id" = x."Execution_Id"
  LEFT JOIN "PipelineStageDeploymentExecutions" sd ON sd."Execution_Id" = x."Execution_Id"
  LEFT JOIN "BuildPromotions" p ON p."Promotion_Id" = COALESCE(t."Promotion_Id", sd."Promotion_Id")
  LEFT JOIN "BuildCompletionExecutions" bc ON bc."Execution_Id" = x."Execution_Id"
  LEFT JOIN "BuildExecutions" be ON be."Execution_Id" = x."Execution_Id"
  LEFT JOIN "Builds" b ON b."Build_Id" = COALESCE(p."Build_Id", bc."Build_Id", be."Build_Id")
  LEFT JOIN "Releases" r ON r."Release_Id" = b."Release_Id"
  LEFT JOIN "Applications" a ON a."Application_Id" = COALESCE(b."Application_Id", x."Application_Id")
  LEFT JOIN "BuildTriggerExecutions" bt ON bt."Execution_Id" = x."Execution_Id"
  LEFT JOIN "ManualExecutions" m ON m."Execution_Id" = x."Execution_Id";

-- Furthest stage: the stage of the build's most recent completed promotion (pipelines live in rafts,
-- so their stage order is not in the database). Latest execution: its newest deployment target run.
CREATE VIEW "Builds_Extended" AS
SELECT b."Build_Id",
       b."Build_Number",
       b."Build_Sequence",
       b."Application_Id",
       a."Application_Name",
       a."ApplicationGroup_Id",
       b."Release_Id",
       r."Release_Number",
       r."Release_Name",
       b."Pipeline_Name",
       b."BuildStatus_Name",
       b."BuildConfiguration_Xml",
       b."CreatedOn_Date",
       b."CreatedBy_User_Name",
       b."Rejected_Date",
       b."RejectedBy_User_Name",
       b."Rejection_Notes",
       b."GitRepository_Name",
       b."GitBranch_Name",
       b."GitCommit_Hash",
       b."CIProject_Name",
       b."CIBuild_Id",
       b."DockerRepository_Name",
       fp."PipelineStage_Name" AS "Furthest_PipelineStage_Name",
       lx."Execution_Id" AS "Latest_Execution_Id",
       lx."ExecutionRunState_Code" AS "Latest_Execution_RunState_Code",
       lx."ExecutionStatus_Code" AS "Latest_Execution_Status_Code",
       lx."Start_Date" AS "Latest_Execution_Date"
  FROM "Builds" b
  JOIN "Applications" a ON a."Application_Id" = b."Application_Id"
  LEFT JOIN "Releases" r ON r."Release_Id" = b."Release_Id"
  LEFT JOIN LATERAL (SELECT p."PipelineStage_Name" FROM "BuildPromotions" p
                      WHERE p."Build_Id" = b."Build_Id" AND p."PromotionStatus_Name" = 'Completed'
                      ORDER BY p."Promoted_Date" DESC, p."Promotion_Id" DESC LIMIT 1) fp ON TRUE
  LEFT JOIN LATERAL (SELECT x.* FROM "Executions" x
                       JOIN "PipelineStageTargetExecutions" t ON t."Execution_Id" = x."Execution_Id"
                       JOIN "BuildPromotions" p ON p."Promotion_Id" = t."Promotion_Id"
                      WHERE p."Build_Id" = b."Build_Id"
                      ORDER BY x."Execution_Id" DESC LIMIT 1) lx ON TRUE;

-- Latest build: highest Build_Sequence; furthest build: the one promoted most recently to completion;
-- target date: the last end date of the release's target dates.
CREATE VIEW "Releases_Extended" AS
SELECT r."Release_Id",
       r."Application_Id",
       a."Application_Name",
       r."Release_Number",
       r."Release_Name",
       r."Release_Sequence",
       r."Pipeline_Name",
       r."ReleaseTemplate_Name",
       r."ReleaseStatus_Name",
       (SELECT MAX(t."End_Date") FROM "ReleaseTargetDates" t WHERE t."Release_Id" = r."Release_Id") AS "Target_Date",
       r."CreatedOn_Date",
       r."CreatedBy_User_Name",
       r."CancelledOn_Date",
       r."CancelledBy_User_Name",
       r."CancelledReason_Text",
       r."GitRepository_Name",
       r."GitBranch_Name",
       r."CIProject_Name",
       r."CIScope_Name",
       lb."Build_Id" AS "Latest_Build_Id",
       lb."Build_Number" AS "Latest_Build_Number",
       lb."GitRepository_Name" AS "Latest_Build_GitRepository_Name",
       lb."GitBranch_Name" AS "Latest_Build_GitBranch_Name",
       fb."Build_Id" AS "Furthest_Build_Id",
       fb."Build_Number" AS "Furthest_Build_Number",
       fb."PipelineStage_Name" AS "Furthest_PipelineStage_Name",
       lp."Promoted_Date" AS "Latest_Promoted_Date",
       lp."PromotionStatus_Name" AS "Latest_PromotionStatus_Name",
       lp."PipelineStage_Name" AS "Latest_Promotion_PipelineStage_Name",
       lx."Execution_Id" AS "Latest_Execution_Id",
       lx."Environment_Id" AS "Latest_Execution_Environment_Id",
       lx."ExecutionRunState_Code" AS "Latest_Execution_RunState_Code",
       lx."ExecutionStatus_Code" AS "Latest_Execution_Status_Code",
       lx."Start_Date" AS "Latest_Execution_Start_Date"
  FROM "Releases" r
  JOIN "Applications" a ON a."Application_Id" = r."Application_Id"
  LEFT JOIN LATERAL (SELECT b.* FROM "Builds" b WHERE b."Release_Id" = r."Release_Id"
                      ORDER BY b."Build_Sequence" DESC LIMIT 1) lb ON TRUE
  LEFT JOIN LATERAL (SELECT b."Build_Id", b."Build_Number", p."PipelineStage_Name" FROM "Builds" b
                       JOIN "BuildPromotions" p ON p."Build_Id" = b."Build_Id" AND p."PromotionStatus_Name" = 'Completed'
                      WHERE b."Release_Id" = r."Release_Id"
                      ORDER BY p."Promoted_Date" DESC, p."Promotion_Id" DESC LIMIT 1) fb ON TRUE
  LEFT JOIN LATERAL (SELECT p.* FROM "BuildPromotions" p JOIN "Builds" b ON b."Build_Id" = p."Build_Id"
                      WHERE b."Release_Id" = r."Release_Id"
                      ORDER BY p."Promoted_Date" DESC, p."Promotion_Id" DESC LIMIT 1) lp ON TRUE
  LEFT JOIN LATERAL (SELECT x.* FROM "Executions" x
                       JOIN "PipelineStageTargetExecutions" t ON t."Execution_Id" = x."Execution_Id"
                       JOIN "BuildPromotions" p ON p."Promotion_Id" = t."Promotion_Id"
                       JOIN "Builds" b ON b."Build_Id" = p."Build_Id"
                      WHERE b."Release_Id" = r."Release_Id"
                      ORDER BY x."Execution_Id" DESC LIMIT 1) lx ON TRUE;

CREATE VIEW "BuildPromotions_Extended" AS
SELECT p."Promotion_Id",
       p."Build_Id",
       b."Build_Number",
       b."BuildStatus_Name",
       b."Pipeline_Name",
       b."Application_Id",
       a."Application_Name",
       b."Release_Id",
       r."Release_Number",
       r."Release_Name",
       p."PipelineStage_Name",
       p."PromotionStatus_Name",
       p."Promoted_Date",
       p."PromotedBy_User_Name" AS "PromotedBy_Name",
       p."Forced_Indicator",
       p."Comments_Text",
       p."Variables_Xml",
       p."StatusOverridden_Date",
       p."StatusOverriddenBy_User_Name",
       p."StatusOverriddenReason_Text"
  FROM "BuildPromotions" p
  JOIN "Builds" b ON b."Build_Id" = p."Build_Id"
  JOIN "Applications" a ON a."Application_Id" = b."Application_Id"
  LEFT JOIN "Releases" r ON r."Release_Id" = b."Release_Id";

CREATE VIEW "BuildPromotionsScheduled_Extended" AS
SELECT s."Build_Id",
       b."Build_Number",
       b."Pipeline_Name",
       b."Application_Id",
       a."Application_Name",
       b."Release_Id",
       r."Release_Number",
       r."Release_Name",
       s."PipelineStage_Name",
       s."PromoteOn_Date",
       s."Comments_Text",
       s."Variables_Xml",
       s."ScheduledBy_User_Name"
  FROM "BuildPromotionsScheduled" s
  JOIN "Builds" b ON b."Build_Id" = s."Build_Id"
  JOIN "Applications" a ON a."Application_Id" = b."Application_Id"
  LEFT JOIN "Releases" r ON r."Release_Id" = b."Release_Id";

CREATE VIEW "ManualActionsInProgress_Extended" AS
SELECT m."Execution_Id",
       m."ManualAction_Sequence",
       m."Task_Name",
       m."Task_Description",
       m."AssignedTo_Principal_Name",
       m."ActionStarted_Date",
       m."ActionComplete_Indicator",
       x."Application_Id",
       a."Application_Name",
       x."Environment_Id",
       b."Build_Id",
       b."Build_Number",
       b."Release_Id",
       r."Release_Name"
  FROM "ManualActions" m
  JOIN "Executions" x ON x."Execution_Id" = m."Execution_Id"
  LEFT JOIN "PipelineStageTargetExecutions" t ON t."Execution_Id" = x."Execution_Id"
  LEFT JOIN "BuildPromotions" p ON p."Promotion_Id" = t."Promotion_Id"
  LEFT JOIN "Builds" b ON b."Build_Id" = p."Build_Id"
  LEFT JOIN "Releases" r ON r."Release_Id" = b."Release_Id"
  LEFT JOIN "Applications" a ON a."Application_Id" = x."Application_Id"
 WHERE x."ExecutionRunState_Code" <> 'C';

CREATE VIEW "BuildArtifacts_Extended" AS
SELECT ba."Build_Id",
       b."Build_Number",
       b."Application_Id",
       a."Application_Name",
       b."Release_Id",
       r."Release_Number",
       ba."Artifact_Name",
       ba."Artifact_Path",
       ba."Deployable_Id",
       d."Deployable_Name",
       ba."AddedToBuildIn_Execution_Id" AS "Execution_Id",
       ba."Created_Date"
  FROM "BuildArtifacts" ba
  JOIN "Builds" b ON b."Build_Id" = ba."Build_Id"
  JOIN "Applications" a ON a."Application_Id" = b."Application_Id"
  LEFT JOIN "Releases" r ON r."Release_Id" = b."Release_Id"
  LEFT JOIN "Deployables" d ON d."Deployable_Id" = ba."Deployable_Id";

CREATE VIEW "BuildTestResults_Extended" AS
SELECT t."Execution_Id",
       t."Test_Sequence",
       t."Group_Name",
       t."Test_Name",
       t."TestStatus_Code",
       t."TestResult_Text",
       t."TestStarted_Date",
       t."TestEnded_Date",
       COALESCE((EXTRACT(EPOCH FROM (t."TestEnded_Date" - t."TestStarted_Date")) * 1000)::INT, 0) AS "TestDuration_Milliseconds",
       x."Application_Id",
       a."Application_Name",
       b."Build_Id",
       b."Build_Number",
       b."Release_Id",
       r."Release_Number"
  FROM "BuildTestResults" t
  JOIN "Executions" x ON x."Execution_Id" = t."Execution_Id"
  LEFT JOIN "Applications" a ON a."Application_Id" = x."Application_Id"
  LEFT JOIN "PipelineStageTargetExecutions" pt ON pt."Execution_Id" = x."Execution_Id"
  LEFT JOIN "BuildPromotions" p ON p."Promotion_Id" = pt."Promotion_Id"
  LEFT JOIN "BuildExecutions" be ON be."Execution_Id" = x."Execution_Id"
  LEFT JOIN "Builds" b ON b."Build_Id" = COALESCE(p."Build_Id", be."Build_Id")
  LEFT JOIN "Releases" r ON r."Release_Id" = b."Release_Id";

CREATE VIEW "BuildTestResults_TestGroupResults" AS
SELECT e."Execution_Id",
       e."Group_Name",
       e."Application_Id",
       e."Build_Id",
       e."Build_Number",
       e."Release_Id",
       e."Release_Number",
       SUM(CASE WHEN e."TestStatus_Code" = 'P' THEN 1 ELSE 0 END)::INT AS "Passed_Tests",
       SUM(CASE WHEN e."TestStatus_Code" = 'F' THEN 1 ELSE 0 END)::INT AS "Failed_Tests",
       SUM(CASE WHEN e."TestStatus_Code" = 'I' THEN 1 ELSE 0 END)::INT AS "Inconclusive_Tests",
       SUM(1)::INT AS "Total_Tests",
       MIN(e."TestStarted_Date") AS "TestStarted_Date",
       MAX(e."TestEnded_Date") AS "TestEnded_Date"
  FROM "BuildTestResults_Extended" e
 GROUP BY e."Execution_Id", e."Group_Name", e."Application_Id", e."Build_Id", e."Build_Number", e."Release_Id", e."Release_Number";

CREATE VIEW "BuildTestResults_AllGroups" AS
SELECT DISTINCT e."Application_Id",
       e."Group_Name"
  FROM "BuildTestResults_Extended" e;

CREATE VIEW "ConfigurationFiles_Extended" AS
SELECT cf."ConfigurationFile_Id",
       cf."Application_Id",
       a."Application_Name",
       cf."Deployable_Id",
       d."Deployable_Name",
       cf."ConfigurationFile_Name",
       cf."FilePath_Text",
       cf."Description_Text",
       cf."ConfigType_Code",
       cf."VariableReplacement_Code",
       cf."Active_Indicator",
       ld."DeployedOn_Date" AS "LatestDeployment_DeployedOn_Date",
       ld."Server_Name" AS "LatestDeployment_Server_Name"
  FROM "ConfigurationFiles" cf
  LEFT JOIN "Applications" a ON a."Application_Id" = cf."Application_Id"
  LEFT JOIN "Deployables" d ON d."Deployable_Id" = cf."Deployable_Id"
  LEFT JOIN LATERAL (SELECT dp."DeployedOn_Date", s."Server_Name" FROM "ConfigurationFileDeployments" dp
                       LEFT JOIN "Servers" s ON s."Server_Id" = dp."Server_Id"
                      WHERE dp."ConfigurationFile_Id" = cf."ConfigurationFile_Id"
                      ORDER BY dp."DeployedOn_Date" DESC LIMIT 1) ld ON TRUE;

CREATE VIEW "ConfigurationFileInstances_Extended" AS
SELECT i."ConfigurationFile_Id",
       cf."Application_Id",
       cf."FilePath_Text",
       cf."VariableReplacement_Code",
       i."Instance_Name",
       i."ConfigType_Code",
       i."Environment_Id",
       e."Environment_Name",
       i."Template_Instance_Name",
       i."TransformType_Code",
       i."EditorType_Code",
       i."Template_Indicator",
       i."RestrictEnvironment_Indicator",
       i."Active_Indicator",
       lv."Version_Number" AS "LatestVersion_Version_Number",
       lv."File_Bytes" AS "LatestVersion_File_Bytes",
       lv."VersionNotes_Text" AS "LatestVersion_VersionNotes_Text",
       lv."CreatedOn_Date" AS "LatestVersion_CreatedOn_Date",
       lv."CreatedBy_User_Name" AS "LatestVersion_CreatedByUser_Name"
  FROM "ConfigurationFileInstances" i
  JOIN "ConfigurationFiles" cf ON cf."ConfigurationFile_Id" = i."ConfigurationFile_Id"
  LEFT JOIN "Environments" e ON e."Environment_Id" = i."Environment_Id"
  LEFT JOIN LATERAL (SELECT v.* FROM "ConfigurationFileVersions" v
                      WHERE v."ConfigurationFile_Id" = i."ConfigurationFile_Id" AND v."Instance_Name" = i."Instance_Name"
                      ORDER BY v."Version_Number" DESC LIMIT 1) lv ON TRUE;

CREATE VIEW "ConfigurationFileVersions_Extended" AS
SELECT v."ConfigurationFile_Id",
       v."Instance_Name",
       v."Version_Number",
       v."File_Bytes",
       v."VersionNotes_Text",
       cf."VariableReplacement_Code",
       v."CreatedOn_Date",
       v."CreatedBy_User_Name",
       cf."Application_Id",
       a."ApplicationGroup_Id",
       i."Environment_Id"
  FROM "ConfigurationFileVersions" v
  JOIN "ConfigurationFileInstances" i ON i."ConfigurationFile_Id" = v."ConfigurationFile_Id" AND i."Instance_Name" = v."Instance_Name"
  JOIN "ConfigurationFiles" cf ON cf."ConfigurationFile_Id" = v."ConfigurationFile_Id"
  LEFT JOIN "Applications" a ON a."Application_Id" = cf."Application_Id";

CREATE VIEW "ConfigurationFileVersions_Combined" AS
SELECT v."ConfigurationFile_Id",
       v."Version_Number",
       MIN(v."CreatedOn_Date") AS "Version_CreatedOn_Date",
       MIN(v."CreatedBy_User_Name") AS "Version_CreatedBy_User_Name",
       MIN(v."VersionNotes_Text") AS "VersionNotes_Text"
  FROM "ConfigurationFileVersions" v
 GROUP BY v."ConfigurationFile_Id", v."Version_Number";

CREATE VIEW "ConfigurationFileVersions_ModifiedInstances" AS
SELECT v."ConfigurationFile_Id",
       v."Version_Number",
       v."Instance_Name"
  FROM "ConfigurationFileVersions" v;

CREATE VIEW "ConfigurationFileDeployments_Extended" AS
SELECT dp."ConfigurationFileDeployment_Id",
       dp."ConfigurationFile_Id",
       cf."ConfigurationFile_Name",
       cf."FilePath_Text",
       dp."Instance_Name",
       dp."Version_Number",
       dp."Execution_Id",
       dp."Server_Id",
       s."Server_Name",
       dp."Environment_Id",
       e."Environment_Name",
       dp."Release_Id",
       r."Release_Name",
       b."Build_Number",
       dp."DeployedTo_Path",
       dp."DeployedOn_Date",
       dp."DeployedBy_User_Name"
  FROM "ConfigurationFileDeployments" dp
  JOIN "ConfigurationFiles" cf ON cf."ConfigurationFile_Id" = dp."ConfigurationFile_Id"
  LEFT JOIN "Servers" s ON s."Server_Id" = dp."Server_Id"
  LEFT JOIN "Environments" e ON e."Environment_Id" = dp."Environment_Id"
  LEFT JOIN "Releases" r ON r."Release_Id" = dp."Release_Id"
  LEFT JOIN "Builds" b ON b."Build_Id" = dp."Build_Id";

CREATE VIEW "DatabaseConnections_Extended" AS
SELECT c."DatabaseConnection_Id",
       c."DatabaseConnection_Name",
       c."DatabaseConnection_Description",
       c."DatabaseConnection_Configuration",
       c."Application_Id",
       a."Application_Name",
       c."Environment_Id",
       e."Environment_Name",
       c."ExecuteOn_Server_Id",
       c."RestrictEnvironment_Indicator"
  FROM "DatabaseConnections" c
  LEFT JOIN "Applications" a ON a."Application_Id" = c."Application_Id"
  LEFT JOIN "Environments" e ON e."Environment_Id" = c."Environment_Id";

CREATE VIEW "DatabaseChangeScripts_Extended" AS
SELECT s."Script_Id",
       s."Script_Guid",
       s."Application_Id",
       a."Application_Name",
       s."Release_Id",
       r."Release_Number",
       r."Release_Name",
       r."Release_Sequence" AS "Numeric_Release_Number",
       s."Script_Name",
       s."Script_Text",
       s."Group_Name",
       s."Active_Indicator",
       s."ModifiedOn_Date",
       s."ModifiedBy_User_Name"
  FROM "DatabaseChangeScripts" s
  JOIN "Applications" a ON a."Application_Id" = s."Application_Id"
  LEFT JOIN "Releases" r ON r."Release_Id" = s."Release_Id";

CREATE VIEW "RepositoryMonitors_Extended" AS
SELECT m."RepositoryMonitor_Id",
       m."RepositoryMonitor_Name",
       m."Application_Id",
       a."Application_Name",
       a."Active_Indicator" AS "Application_Active_Indicator",
       COALESCE(m."ApplicationGroup_Id", a."ApplicationGroup_Id") AS "ApplicationGroup_Id",
       m."RepositoryMonitor_Configuration",
       m."BranchFilter_Text",
       m."ReleaseNumberFilter_Text",
       m."CronExpression_Text",
       m."Plan_Name",
       m."ExecuteOn_Server_Id",
       m."CreateVariables_Indicator",
       m."Active_Indicator",
       m."LastRun_Date"
  FROM "RepositoryMonitors" m
  LEFT JOIN "Applications" a ON a."Application_Id" = m."Application_Id";

CREATE VIEW "ResourceMonitors_Extended" AS
SELECT m."ResourceMonitor_Id",
       m."Application_Id",
       a."Application_Name",
       m."SecureResource_Id",
       sr."SecureResource_Name",
       sr."Configuration_Xml" AS "SecureResource_Configuration",
       m."Trigger_Configuration",
       m."Inactive_Indicator",
       m."LastRun_Date",
       m."LastRunErrorMessage_Text",
       m."LastRunErrorStack_Text"
  FROM "ResourceMonitors" m
  LEFT JOIN "Applications" a ON a."Application_Id" = m."Application_Id"
  LEFT JOIN "SecureResources" sr ON sr."SecureResource_Id" = m."SecureResource_Id";

CREATE VIEW "Webhooks_Extended" AS
SELECT w."Webhook_Id",
       w."Webhook_Name",
       w."Application_Id",
       a."Application_Name",
       a."Active_Indicator" AS "Application_Active_Indicator",
       w."Plan_Name",
       w."Webhook_Configuration",
       w."CreateVariables_Indicator",
       w."Active_Indicator"
  FROM "Webhooks" w
  LEFT JOIN "Applications" a ON a."Application_Id" = w."Application_Id";

CREATE VIEW "VariableValueRenderers_Extended" AS
SELECT v."VariableValueRenderer_Id",
       v."Variable_Name",
       v."ApplicationGroup_Id",
       ag."ApplicationGroup_Name",
       v."Application_Id",
       a."Application_Name",
       v."Render_Text"
  FROM "VariableValueRenderers" v
  LEFT JOIN "ApplicationGroups" ag ON ag."ApplicationGroup_Id" = v."ApplicationGroup_Id"
  LEFT JOIN "Applications" a ON a."Application_Id" = v."Application_Id";

CREATE VIEW "IssueSources_Extended" AS
SELECT s."IssueSource_Id",
       s."IssueSource_Name",
       s."ApplicationGroup_Id",
       ag."ApplicationGroup_Name",
       s."Application_Id",
       a."Application_Name",
       s."IssueSource_Configuration",
       s."Last_Pull_Date",
       s."Last_Error_Text"
  FROM "IssueSources" s
  LEFT JOIN "ApplicationGroups" ag ON ag."ApplicationGroup_Id" = s."ApplicationGroup_Id"
  LEFT JOIN "Applications" a ON a."Application_Id" = s."Application_Id";

CREATE VIEW "Issues_Extended" AS
SELECT i."Issue_Id",
       i."Application_Id",
       a."Application_Name",
       i."Release_Id",
       r."Release_Number",
       r."Release_Name",
       i."IssueSource_Id",
       i."Type_Text",
       i."Title_Text",
       i."Description_Text",
       i."Closed_Indicator",
       i."ClosedOn_Date",
       i."CreatedOn_Date",
       i."CreatedBy_User_Name",
       i."BuildMasterIssue_Indicator",
       i."IssueTracker_IssueId_Text",
       i."IssueTracker_IssueStatus_Text",
       i."IssueTracker_IssueUrl_Text",
       i."IssueTracker_LastSync_Date"
  FROM "Issues" i
  JOIN "Applications" a ON a."Application_Id" = i."Application_Id"
  LEFT JOIN "Releases" r ON r."Release_Id" = i."Release_Id";

CREATE VIEW "EventOccurences_Extended" AS
SELECT o."EventOccurence_Id",
       o."Event_Code",
       ev."Event_Description",
       o."Occurence_Date",
       o."User_Name",
       COALESCE(o."ApplicationGroup_Id", a."ApplicationGroup_Id") AS "ApplicationGroup_Id",
       o."Application_Id",
       a."Application_Name",
       o."Environment_Id",
       e."Environment_Name",
       o."Release_Id",
       o."Build_Id",
       o."Execution_Id",
       o."Server_Id"
  FROM "EventOccurences" o
  LEFT JOIN "Events" ev ON ev."Event_Code" = o."Event_Code"
  LEFT JOIN "Applications" a ON a."Application_Id" = o."Application_Id"
  LEFT JOIN "Environments" e ON e."Environment_Id" = o."Environment_Id";

CREATE VIEW "LogMessages_Extended" AS
SELECT m."LogMessage_Id",
       m."Category_Name",
       m."Message_Level",
       m."Message_Text",
       m."Details_Bytes",
       m."Server_Id",
       s."Server_Name",
       m."Logged_Date"
  FROM "LogMessages" m
  LEFT JOIN "Servers" s ON s."Server_Id" = m."Server_Id";

CREATE VIEW "RetentionPolicies_Extended" AS
SELECT p."RetentionPolicy_Id",
       p."RetentionPolicy_Name",
       p."PurgeType_Code",
       p."RetentionPolicy_Configuration",
       p."PurgeIn_Environment_Id",
       e."Environment_Name" AS "PurgeIn_Environment_Name",
       p."Retention_Size",
       p."PurgeOrphanedArtifacts_Indicator",
       p."PurgeWindow_Start_Minutes",
       p."PurgeWindow_Duration_Minutes",
       p."Active_Indicator",
       p."CreatedOn_Date",
       p."ModifiedOn_Date"
  FROM "RetentionPolicies" p
  LEFT JOIN "Environments" e ON e."Environment_Id" = p."PurgeIn_Environment_Id";

CREATE VIEW "Applications_LatestEnvironmentExecutions" AS
SELECT DISTINCT ON (x."Application_Id", x."Environment_Id")
       x."Application_Id",
       x."Application_Name",
       x."Environment_Id",
       x."Environment_Name",
       x."Execution_Id",
       x."Build_Id",
       x."Build_Number",
       x."Release_Id",
       x."Release_Number",
       x."Release_Name",
       x."Pipeline_Name",
       x."PipelineStage_Name",
       x."ExecutionRunState_Code",
       x."ExecutionStatus_Code",
       x."ExecutionStart_Date",
       x."ExecutionEnded_Date"
  FROM "PipelineStageTargetExecutions_Extended" x
 WHERE x."Environment_Id" IS NOT NULL
 ORDER BY x."Application_Id", x."Environment_Id", x."Execution_Id" DESC;

CREATE VIEW "DatabaseInfo_Extended" AS
SELECT d.datname::TEXT AS "Database_Name",
       d.datcollate::TEXT AS "Collation_Name",
       VERSION() AS "ServerVersion_Text",
       (CASE WHEN current_setting('archive_mode') = 'off' THEN 3 ELSE 1 END)::INT AS "RecoveryModel",
       (CASE WHEN current_setting('archive_mode') = 'off' THEN 'SIMPLE' ELSE 'FULL' END)::TEXT AS "RecoveryModelDesc_Text",
       (SELECT CASE WHEN s.setting = 'on' THEN 1 ELSE 0 END FROM pg_settings s WHERE s.name = 'autovacuum')::INT AS "IsAutoUpdateStatsOn",
       1 AS "IsReadCommittedSnapshotOn"
  FROM pg_database d
 WHERE d.datname = current_database();
