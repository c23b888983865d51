-- The nodes (web and service) of a cluster; a node is live while it keeps updating its row.

-- All nodes, or those of the type given (W web, S service), by name.
CREATE OR REPLACE FUNCTION "ClusterNodes_GetNodes"(nodeTypeCode VARCHAR)
RETURNS SETOF "ClusterNodes_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "ClusterNodes_Extended"
     WHERE nodeTypeCode IS NULL OR "NodeType_Code" = nodeTypeCode
     ORDER BY "Node_Name", "NodeType_Code";
$$;

-- A node by name and type is registered once: again, it gets the configuration given and counts
-- as updated now.
CREATE OR REPLACE PROCEDURE "ClusterNodes_CreateOrUpdate"(nodeName VARCHAR, nodeTypeCode VARCHAR, nodeConfiguration TEXT)
LANGUAGE sql
AS $$
    INSERT INTO "ClusterNodes" ("Node_Name", "NodeType_Code", "Node_Configuration", "LastUpdated_Date")
    VALUES (nodeName, nodeTypeCode, nodeConfiguration, now() AT TIME ZONE 'UTC')
    ON CONFLICT ("Node_Name", "NodeType_Code") DO UPDATE
       SET "Node_Configuration" = EXCLUDED."Node_Configuration", "LastUpdated_Date" = EXCLUDED."LastUpdated_Date";
$$;

-- Null clears the node's own address, so the global one applies.
CREATE OR REPLACE PROCEDURE "ClusterNodes_SetMessengerEndpoint"(clusterNodeId INT, messengerEndpointAddress TEXT)
LANGUAGE sql
AS $$
    UPDATE "ClusterNodes" SET "MessengerEndpointAddress_Text" = messengerEndpointAddress WHERE "ClusterNode_Id" = clusterNodeId;
$$;
