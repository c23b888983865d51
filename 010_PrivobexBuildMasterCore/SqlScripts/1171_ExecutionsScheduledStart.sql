-- The pending executions that the dispatcher starts are those whose start date has come: a deployment
-- scheduled for later waits until then (its start date is the time it was scheduled for).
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
     WHERE (("ExecutionRunState_Code" = 'P' AND "CanceledOn_Date" IS NULL AND "Start_Date" <= now() AT TIME ZONE 'UTC')
            OR ("ExecutionRunState_Code" = 'X' AND "CanceledOn_Date" IS NOT NULL))
       AND (clusterNodeId IS NULL OR "ClusterNode_Id" = clusterNodeId)
     ORDER BY "Execution_Id";
END;
$$;
