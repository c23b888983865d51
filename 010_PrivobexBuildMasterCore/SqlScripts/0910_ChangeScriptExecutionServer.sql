-- A change-script execution runs on the server that its database connection names (ExecuteOn_Server_Id).

CREATE OR REPLACE VIEW "DatabaseChangeScriptExecutions_Extended" AS
SELECT x."Execution_Id",
       d."DatabaseConnection_Id",
       c."DatabaseConnection_Name",
       d."ScriptIds_Csv",
       x."Application_Id",
       a."Application_Name",
       x."ExecutionRunState_Code",
       x."ExecutionStatus_Code",
       x."Start_Date",
       x."End_Date",
       c."ExecuteOn_Server_Id" AS "Server_Id",
       s."Server_Name"
  FROM "DatabaseChangeScriptExecutions" d
  JOIN "Executions" x ON x."Execution_Id" = d."Execution_Id"
  JOIN "DatabaseConnections" c ON c."DatabaseConnection_Id" = d."DatabaseConnection_Id"
  LEFT JOIN "Applications" a ON a."Application_Id" = x."Application_Id"
  LEFT JOIN "Servers" s ON s."Server_Id" = c."ExecuteOn_Server_Id";

CREATE OR REPLACE FUNCTION "DatabaseChangeScripts_GetExecution"(executionId INT)
RETURNS SETOF "DatabaseChangeScriptExecutions_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "DatabaseChangeScriptExecutions_Extended" WHERE "Execution_Id" = executionId;
$$;
