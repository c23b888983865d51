-- An execution's build also by its release number, as the execution pages link to the build by it.
CREATE OR REPLACE VIEW "Executions_Related" AS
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
       m."Execution_Configuration" AS "ManualExecution_Configuration",
       r."Release_Number"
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

