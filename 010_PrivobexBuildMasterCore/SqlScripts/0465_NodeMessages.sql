-- Messages between cluster nodes.

-- Deletes the messages received before the date given; returns how many.
CREATE OR REPLACE FUNCTION "NodeMessages_PurgeMessages"(olderThanDate TIMESTAMP)
RETURNS INT
LANGUAGE sql
AS $$
    WITH deleted AS (DELETE FROM "NodeMessages" WHERE "Received_Date" < olderThanDate RETURNING 1)
    SELECT count(*)::INT FROM deleted;
$$;

-- Takes the messages sent to the node: they are deleted and returned, oldest first.
CREATE OR REPLACE FUNCTION "NodeMessages_TakeMessages"(clusterNodeId INT)
RETURNS SETOF "NodeMessages"
LANGUAGE sql
AS $$
    WITH taken AS (DELETE FROM "NodeMessages" WHERE "ClusterNode_Id" = clusterNodeId RETURNING *)
    SELECT * FROM taken ORDER BY "NodeMessage_Id";
$$;
