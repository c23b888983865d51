-- The open-tasks page links each manual action to its build, which names the release number as well.
CREATE OR REPLACE VIEW "ManualActionsInProgress_Extended" AS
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
       r."Release_Name",
       r."Release_Number"
  FROM "ManualActions" m
  JOIN "Executions" x ON x."Execution_Id" = m."Execution_Id"
  LEFT JOIN "PipelineStageTargetExecutions" t ON t."Execution_Id" = x."Execution_Id"
  LEFT JOIN "BuildPromotions" p ON p."Promotion_Id" = t."Promotion_Id"
  LEFT JOIN "Builds" b ON b."Build_Id" = p."Build_Id"
  LEFT JOIN "Releases" r ON r."Release_Id" = b."Release_Id"
  LEFT JOIN "Applications" a ON a."Application_Id" = x."Application_Id"
 WHERE x."ExecutionRunState_Code" <> 'C';
