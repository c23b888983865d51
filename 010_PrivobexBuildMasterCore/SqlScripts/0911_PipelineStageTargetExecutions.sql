-- A pending run of one target of a stage deployment: the target's plan, for the stage's promotion, in the
-- target's environment (by name); cancelling the stage's execution cancels it too.
CREATE OR REPLACE FUNCTION "Builds_CreatePipelineStageTargetExecution"(stageExecutionId INT, targetIndex INT, planName VARCHAR, environmentName VARCHAR)
RETURNS INT
LANGUAGE plpgsql
AS $$
DECLARE
    promotionId INT;
    applicationId INT;
    id INT;
BEGIN
    SELECT d."Promotion_Id", x."Application_Id" INTO promotionId, applicationId
      FROM "PipelineStageDeploymentExecutions" d
      JOIN "Executions" x ON x."Execution_Id" = d."Execution_Id"
     WHERE d."Execution_Id" = stageExecutionId;
    IF promotionId IS NULL THEN
        RAISE EXCEPTION 'Stage deployment execution % does not exist.', stageExecutionId;
    END IF;
    id := "__Executions_Create"('B', applicationId, 'N', NULL);
    UPDATE "Executions"
       SET "Environment_Id" = (SELECT "Environment_Id" FROM "Environments" WHERE "Environment_Name" = environmentName)
     WHERE "Execution_Id" = id;
    INSERT INTO "PipelineStageTargetExecutions" ("Execution_Id", "Promotion_Id", "PipelineStageDeploymentExecution_Id", "PipelineStageTarget_Index", "Plan_Name")
    VALUES (id, promotionId, stageExecutionId, targetIndex, planName);
    RETURN id;
END;
$$;
