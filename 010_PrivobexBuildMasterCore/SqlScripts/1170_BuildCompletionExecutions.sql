-- A new pending build-completion execution, which runs the pipeline's OtterScript listeners of a build
-- that left its pipeline with the status given (Rejected).
CREATE OR REPLACE FUNCTION "Builds_CreateBuildCompletionExecution"(buildId INT, buildStatusName VARCHAR)
RETURNS INT
LANGUAGE plpgsql
AS $$
DECLARE
    id INT := "__Executions_Create"('P', (SELECT "Application_Id" FROM "Builds" WHERE "Build_Id" = buildId), 'N', NULL);
BEGIN
    INSERT INTO "BuildCompletionExecutions" ("Execution_Id", "Build_Id", "BuildStatus_Name") VALUES (id, buildId, buildStatusName);
    RETURN id;
END;
$$;
