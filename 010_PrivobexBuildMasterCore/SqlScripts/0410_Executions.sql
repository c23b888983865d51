-- Executions: creating them, the dispatcher's pass over them, their log scopes and entries, and
-- manual actions. Run states: P pending, X executing, C completed; statuses: S, W, E.

CREATE OR REPLACE FUNCTION "Executions_GetExecution"(executionId INT)
RETURNS SETOF "Executions_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Executions_Extended" WHERE "Execution_Id" = executionId;
$$;

-- Newest first; a null run state or status filters nothing.
CREATE OR REPLACE FUNCTION "Executions_GetExecutions"(maxCount INT, runStateCode VARCHAR, statusCode VARCHAR)
RETURNS SETOF "Executions_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Executions_Extended"
     WHERE (runStateCode IS NULL OR "ExecutionRunState_Code" = runStateCode)
       AND (statusCode IS NULL OR "ExecutionStatus_Code" = statusCode)
     ORDER BY "Execution_Id" DESC
     LIMIT maxCount;
$$;

-- The execution with the pipeline stage run it belongs to and that run's target executions.
CREATE OR REPLACE FUNCTION "Executions_GetExecutionAndRelated"(executionId INT)
RETURNS SETOF "Executions_Related"
LANGUAGE sql STABLE
AS $$
    WITH stage AS (
        SELECT COALESCE(
            (SELECT "Execution_Id" FROM "PipelineStageDeploymentExecutions" WHERE "Execution_Id" = executionId),
            (SELECT "PipelineStageDeploymentExecution_Id" FROM "PipelineStageTargetExecutions" WHERE "Execution_Id" = executionId)) AS id
    )
    SELECT r.* FROM "Executions_Related" r, stage
     WHERE r."Execution_Id" = executionId
        OR r."Execution_Id" = stage.id
        OR r."Execution_Id" IN (SELECT t."Execution_Id" FROM "PipelineStageTargetExecutions" t WHERE t."PipelineStageDeploymentExecution_Id" = stage.id)
     ORDER BY r."Execution_Id";
$$;

CREATE OR REPLACE FUNCTION "Executions_GetManualExecution"(executionId INT)
RETURNS SETOF "ManualExecutions_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "ManualExecutions_Extended" WHERE "Execution_Id" = executionId;
$$;

CREATE OR REPLACE FUNCTION "Executions_GetBuildExecution"(executionId INT)
RETURNS SETOF "BuildExecutions_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "BuildExecutions_Extended" WHERE "Execution_Id" = executionId;
$$;

CREATE OR REPLACE FUNCTION "Executions_GetBuildTriggerExecution"(executionId INT)
RETURNS SETOF "BuildTriggerExecutions_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "BuildTriggerExecutions_Extended" WHERE "Execution_Id" = executionId;
$$;

CREATE OR REPLACE FUNCTION "Executions_GetEventListenerExecution"(executionId INT)
RETURNS SETOF "EventListenerExecutions_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "EventListenerExecutions_Extended" WHERE "Execution_Id" = executionId;
$$;

CREATE OR REPLACE FUNCTION "Executions_GetRetentionPolicyExecution"(executionId INT)
RETURNS SETOF "RetentionPolicyExecutions_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "RetentionPolicyExecutions_Extended" WHERE "Execution_Id" = executionId;
$$;

CREATE OR REPLACE FUNCTION "Executions_GetPipelineStageDeploymentExecution"(executionId INT)
RETURNS SETOF "PipelineStageDeploymentExecutions_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "PipelineStageDeploymentExecutions_Extended" WHERE "Execution_Id" = executionId;
$$;

-- A new pending execution of the mode given; its start date is when it is created until it begins.
CREATE OR REPLACE FUNCTION "__Executions_Create"(modeCode VARCHAR, applicationId INT, highAvailability VARCHAR, overriddenExecutionId INT)
RETURNS INT
LANGUAGE sql
AS $$
    INSERT INTO "Executions" ("ExecutionMode_Code", "Application_Id", "HighAvailability_Indicator", "Overridden_Execution_Id", "CreatedOn_Date", "Start_Date")
    VALUES (modeCode, applicationId, COALESCE(highAvailability, 'N'), overriddenExecutionId, now() AT TIME ZONE 'UTC', now() AT TIME ZONE 'UTC')
    RETURNING "Execution_Id";
$$;

CREATE OR REPLACE FUNCTION "Executions_CreateManualExecution"(executionTypeName VARCHAR, configuration TEXT, highAvailability VARCHAR, overriddenByExecutionId INT)
RETURNS INT
LANGUAGE plpgsql
AS $$
DECLARE
    id INT := "__Executions_Create"('M', NULL, highAvailability, overriddenByExecutionId);
BEGIN
    INSERT INTO "ManualExecutions" ("Execution_Id", "ExecutionType_Name", "Execution_Configuration") VALUES (id, executionTypeName, configuration);
    RETURN id;
END;
$$;

CREATE OR REPLACE FUNCTION "Executions_CreateBuildTriggerExecution"(planName VARCHAR, applicationId INT, repositoryMonitorId INT, resourceMonitorId INT, highAvailability VARCHAR, branchName VARCHAR)
RETURNS INT
LANGUAGE plpgsql
AS $$
DECLARE
    id INT := "__Executions_Create"('T', applicationId, highAvailability, NULL);
BEGIN
    INSERT INTO "BuildTriggerExecutions" ("Execution_Id", "Plan_Name", "RepositoryMonitor_Id", "ResourceMonitor_Id", "Branch_Name")
    VALUES (id, COALESCE(planName, ''), repositoryMonitorId, resourceMonitorId, branchName);
    RETURN id;
END;
$$;

CREATE OR REPLACE FUNCTION "Executions_CreateRetentionPolicyExecution"(retentionPolicyId INT, simulation VARCHAR, highAvailability VARCHAR, overriddenByExecutionId INT)
RETURNS INT
LANGUAGE plpgsql
AS $$
DECLARE
    id INT := "__Executions_Create"('R', NULL, highAvailability, overriddenByExecutionId);
BEGIN
    INSERT INTO "RetentionPolicyExecutions" ("Execution_Id", "RetentionPolicy_Id", "Simulation_Indicator") VALUES (id, retentionPolicyId, simulation);
    RETURN id;
END;
$$;

-- Pending executions to start and running ones whose cancellation was asked for. With a cluster
-- node, pending executions that no node has taken yet become that node's, and only the node's own
-- are returned.
CREATE OR REPLACE FUNCTION "Executions_GetExecutionsToExecuteOrCancel"(clusterNodeId INT)
RETURNS SETOF "Executions_Extended"
LANGUAGE plpgsql
AS $$
BEGIN
    IF clusterNodeId IS NOT NULL THEN
        UPDATE "Executions" SET "ClusterNode_Id" = clusterNodeId
         WHERE "ExecutionRunState_Code" = 'P' AND "CanceledOn_Date" IS NULL AND "ClusterNode_Id" IS NULL;
    END IF;
    RETURN QUERY
    SELECT * FROM "Executions_Extended"
     WHERE (("ExecutionRunState_Code" = 'P' AND "CanceledOn_Date" IS NULL) OR ("ExecutionRunState_Code" = 'X' AND "CanceledOn_Date" IS NOT NULL))
       AND (clusterNodeId IS NULL OR "ClusterNode_Id" = clusterNodeId)
     ORDER BY "Execution_Id";
END;
$$;

CREATE OR REPLACE PROCEDURE "Executions_BeginExecution"(executionId INT)
LANGUAGE sql
AS $$
    UPDATE "Executions" SET "ExecutionRunState_Code" = 'X', "Start_Date" = now() AT TIME ZONE 'UTC'
     WHERE "Execution_Id" = executionId AND "ExecutionRunState_Code" = 'P';
$$;

-- Completes the execution; without a status, the highest level logged decides it (MessageLevel:
-- 20 warning, 30 error). The locks it still holds are let go.
CREATE OR REPLACE PROCEDURE "Executions_CompleteExecution"(executionId INT, statusCode VARCHAR)
LANGUAGE sql
AS $$
    UPDATE "Executions"
       SET "ExecutionRunState_Code" = 'C',
           "End_Date" = now() AT TIME ZONE 'UTC',
           "ExecutionStatus_Code" = COALESCE(statusCode,
               (SELECT CASE WHEN MAX(l."LogEntry_Level") >= 30 THEN 'E' WHEN MAX(l."LogEntry_Level") >= 20 THEN 'W' ELSE 'S' END
                  FROM "ExecutionLogEntries" l WHERE l."Execution_Id" = executionId))
     WHERE "Execution_Id" = executionId;
    DELETE FROM "ExclusiveLocks" WHERE "Execution_Id" = executionId;
$$;

-- Marks the execution, and for a pipeline stage run its target executions, as canceled; the
-- dispatcher stops those that run, and those still pending end here with an error status.
CREATE OR REPLACE PROCEDURE "Executions_CancelExecution"(executionId INT)
LANGUAGE sql
AS $$
    UPDATE "Executions"
       SET "CanceledOn_Date" = now() AT TIME ZONE 'UTC',
           "ExecutionRunState_Code" = CASE WHEN "ExecutionRunState_Code" = 'P' THEN 'C' ELSE "ExecutionRunState_Code" END,
           "ExecutionStatus_Code" = CASE WHEN "ExecutionRunState_Code" = 'P' THEN 'E' ELSE "ExecutionStatus_Code" END,
           "End_Date" = CASE WHEN "ExecutionRunState_Code" = 'P' THEN now() AT TIME ZONE 'UTC' ELSE "End_Date" END
     WHERE ("Execution_Id" = executionId
            OR "Execution_Id" IN (SELECT "Execution_Id" FROM "PipelineStageTargetExecutions" WHERE "PipelineStageDeploymentExecution_Id" = executionId))
       AND "ExecutionRunState_Code" <> 'C'
       AND "CanceledOn_Date" IS NULL;
$$;

-- At service start nothing runs yet: executions left executing (of this node, when one is given)
-- end with an error status, and the locks they held are let go.
CREATE OR REPLACE PROCEDURE "Executions_ServiceStartCleanup"(clusterNodeId INT)
LANGUAGE sql
AS $$
    UPDATE "Executions"
       SET "ExecutionRunState_Code" = 'C', "ExecutionStatus_Code" = 'E', "End_Date" = now() AT TIME ZONE 'UTC'
     WHERE "ExecutionRunState_Code" = 'X' AND (clusterNodeId IS NULL OR "ClusterNode_Id" = clusterNodeId);
    DELETE FROM "ExclusiveLocks" l
     WHERE NOT EXISTS (SELECT 1 FROM "Executions" x WHERE x."Execution_Id" = l."Execution_Id" AND x."ExecutionRunState_Code" <> 'C');
$$;

-- Keeps the newest completed system executions (manual, build trigger, retention policy) of each
-- mode, as many as given, and deletes the older ones with their logs.
CREATE OR REPLACE PROCEDURE "Executions_PurgeSystemExecutions"(keepCount INT)
LANGUAGE sql
AS $$
    DELETE FROM "Executions"
     WHERE "Execution_Id" IN (
        SELECT "Execution_Id" FROM (
            SELECT "Execution_Id", row_number() OVER (PARTITION BY "ExecutionMode_Code" ORDER BY "Execution_Id" DESC) AS n
              FROM "Executions"
             WHERE "ExecutionMode_Code" IN ('M', 'T', 'R') AND "ExecutionRunState_Code" = 'C') s
         WHERE s.n > GREATEST(keepCount, 0));
$$;

-- Log scopes: numbered from 1 within the execution.
CREATE OR REPLACE FUNCTION "Executions_CreateLogScope"(executionId INT, scopeName BYTEA, parentScopeSequence INT, startDate TIMESTAMP)
RETURNS INT
LANGUAGE plpgsql
AS $$
DECLARE
    seq INT;
BEGIN
    PERFORM 1 FROM "Executions" WHERE "Execution_Id" = executionId FOR NO KEY UPDATE;
    SELECT COALESCE(MAX("Scope_Sequence"), 0) + 1 INTO seq FROM "ExecutionLogScopes" WHERE "Execution_Id" = executionId;
    INSERT INTO "ExecutionLogScopes" ("Execution_Id", "Scope_Sequence", "Parent_Scope_Sequence", "Scope_Name", "Start_Date")
    VALUES (executionId, seq, parentScopeSequence, scopeName, startDate);
    RETURN seq;
END;
$$;

CREATE OR REPLACE PROCEDURE "Executions_CompleteLogScope"(executionId INT, scopeSequence INT, endDate TIMESTAMP)
LANGUAGE sql
AS $$
    UPDATE "ExecutionLogScopes" SET "End_Date" = endDate WHERE "Execution_Id" = executionId AND "Scope_Sequence" = scopeSequence;
$$;

CREATE OR REPLACE FUNCTION "Executions_GetExecutionLogScopes"(executionId INT)
RETURNS SETOF "ExecutionLogScopes"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "ExecutionLogScopes" WHERE "Execution_Id" = executionId ORDER BY "Scope_Sequence";
$$;

-- Entries are numbered from 1 within the execution; the scope keeps the highest level logged in it.
CREATE OR REPLACE PROCEDURE "Executions_AddLogEntry"(executionId INT, scopeSequence INT, logEntryLevel INT, logEntryText BYTEA, logEntryDate TIMESTAMP)
LANGUAGE plpgsql
AS $$
BEGIN
    PERFORM 1 FROM "Executions" WHERE "Execution_Id" = executionId FOR NO KEY UPDATE;
    INSERT INTO "ExecutionLogEntries" ("Execution_Id", "LogEntry_Sequence", "Scope_Sequence", "LogEntry_Level", "LogEntry_Text", "LogEntry_Date")
    SELECT executionId, COALESCE(MAX("LogEntry_Sequence"), 0) + 1, scopeSequence, logEntryLevel, logEntryText, logEntryDate
      FROM "ExecutionLogEntries" WHERE "Execution_Id" = executionId;
    UPDATE "ExecutionLogScopes"
       SET "HighestLogEntry_Level" = GREATEST(COALESCE("HighestLogEntry_Level", logEntryLevel), logEntryLevel)
     WHERE "Execution_Id" = executionId AND "Scope_Sequence" = scopeSequence;
END;
$$;

-- In order; a null scope or minimum level filters nothing; debug entries (level 0) only when
-- hidden ones are asked for.
CREATE OR REPLACE FUNCTION "Executions_GetLogEntries"(executionId INT, scopeSequence INT, minimumLevel INT, includeHidden BOOLEAN)
RETURNS SETOF "ExecutionLogEntries"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "ExecutionLogEntries"
     WHERE "Execution_Id" = executionId
       AND (scopeSequence IS NULL OR "Scope_Sequence" = scopeSequence)
       AND (minimumLevel IS NULL OR "LogEntry_Level" >= minimumLevel)
       AND (includeHidden OR "LogEntry_Level" > 0)
     ORDER BY "LogEntry_Sequence";
$$;

-- The entries after the sequence given, in order, at most as many as given.
CREATE OR REPLACE FUNCTION "Executions_GetPartialExecutionLog"(executionId INT, afterLogSequence INT, includeDebug BOOLEAN, maxCount INT)
RETURNS SETOF "ExecutionLogEntries"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "ExecutionLogEntries"
     WHERE "Execution_Id" = executionId
       AND "LogEntry_Sequence" > COALESCE(afterLogSequence, 0)
       AND (includeDebug OR "LogEntry_Level" > 0)
     ORDER BY "LogEntry_Sequence"
     LIMIT maxCount;
$$;

-- Manual actions of executions that have not completed.
CREATE OR REPLACE FUNCTION "Executions_GetManualActionsInProgress"()
RETURNS SETOF "ManualActionsInProgress_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "ManualActionsInProgress_Extended" ORDER BY "ActionStarted_Date", "Execution_Id", "ManualAction_Sequence";
$$;

-- Without a sequence, a new action after the execution's last. With one, a null value keeps what
-- is stored, and a user name completes the action as that user.
CREATE OR REPLACE PROCEDURE "Executions_CreateOrUpdateManualAction"(executionId INT, completedByUserName VARCHAR, taskName VARCHAR, taskDescription TEXT,
    assignedToPrincipalName VARCHAR, manualActionSequence INT)
LANGUAGE sql
AS $$
    INSERT INTO "ManualActions" AS m ("Execution_Id", "ManualAction_Sequence", "Task_Name", "Task_Description", "AssignedTo_Principal_Name",
                                      "ActionStarted_Date", "ActionComplete_Indicator", "CompletedBy_User_Name", "Completed_Date")
    SELECT executionId,
           COALESCE(manualActionSequence, (SELECT COALESCE(MAX("ManualAction_Sequence"), 0) + 1 FROM "ManualActions" WHERE "Execution_Id" = executionId)),
           taskName, taskDescription, assignedToPrincipalName, now() AT TIME ZONE 'UTC',
           CASE WHEN completedByUserName IS NULL THEN 'N' ELSE 'Y' END,
           completedByUserName,
           CASE WHEN completedByUserName IS NULL THEN NULL ELSE now() AT TIME ZONE 'UTC' END
    ON CONFLICT ("Execution_Id", "ManualAction_Sequence") DO UPDATE
       SET "Task_Name" = COALESCE(EXCLUDED."Task_Name", m."Task_Name"),
           "Task_Description" = COALESCE(EXCLUDED."Task_Description", m."Task_Description"),
           "AssignedTo_Principal_Name" = COALESCE(EXCLUDED."AssignedTo_Principal_Name", m."AssignedTo_Principal_Name"),
           "ActionComplete_Indicator" = CASE WHEN EXCLUDED."CompletedBy_User_Name" IS NULL THEN m."ActionComplete_Indicator" ELSE 'Y' END,
           "CompletedBy_User_Name" = COALESCE(EXCLUDED."CompletedBy_User_Name", m."CompletedBy_User_Name"),
           "Completed_Date" = COALESCE(EXCLUDED."Completed_Date", m."Completed_Date");
$$;
