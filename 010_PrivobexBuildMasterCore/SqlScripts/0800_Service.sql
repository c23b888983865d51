-- What the service's runners need of the database.

-- In a High Availability cluster one service node is primary. A service node is primary when it
-- already is, or when no other live service node is; claiming takes the flag from every other node.
-- True when the node given is primary after the call.
CREATE OR REPLACE FUNCTION "ClusterNodes_ClaimPrimary"(clusterNodeId INT)
RETURNS BOOLEAN
LANGUAGE plpgsql
AS $$
BEGIN
    PERFORM pg_advisory_xact_lock(hashtext('ClusterNodes:Primary'));
    IF EXISTS (SELECT 1 FROM "ClusterNodes_Extended"
                WHERE "NodeType_Code" = 'S' AND "Primary_Indicator" = 'Y' AND "Live_Indicator" = 'Y'
                  AND "ClusterNode_Id" <> clusterNodeId) THEN
        UPDATE "ClusterNodes" SET "Primary_Indicator" = 'N'
         WHERE "ClusterNode_Id" = clusterNodeId AND "Primary_Indicator" = 'Y';
        RETURN FALSE;
    END IF;

    UPDATE "ClusterNodes"
       SET "Primary_Indicator" = CASE WHEN "ClusterNode_Id" = clusterNodeId THEN 'Y' ELSE 'N' END
     WHERE "NodeType_Code" = 'S' AND ("ClusterNode_Id" = clusterNodeId OR "Primary_Indicator" = 'Y');
    RETURN EXISTS (SELECT 1 FROM "ClusterNodes" WHERE "ClusterNode_Id" = clusterNodeId AND "Primary_Indicator" = 'Y');
END;
$$;
