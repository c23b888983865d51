-- Rafts: stores of scripts, pipelines and other items; Raft_Id 1 is the Default raft.

CREATE OR REPLACE FUNCTION "Rafts_GetRafts"()
RETURNS SETOF "Rafts"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Rafts" ORDER BY "Raft_Id" <> 1, "Raft_Name";
$$;

-- By id, or by name (any case) when no id is given.
CREATE OR REPLACE FUNCTION "Rafts_GetRaft"(raftId INT, raftName VARCHAR)
RETURNS SETOF "Rafts"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Rafts"
     WHERE (raftId IS NOT NULL AND "Raft_Id" = raftId)
        OR (raftId IS NULL AND lower("Raft_Name") = lower(raftName));
$$;

-- A new raft when no id is given, and its id; a duplicate name fails on the unique key.
CREATE OR REPLACE FUNCTION "Rafts_CreateOrUpdateRaft"(raftName VARCHAR, environmentId INT, raftConfiguration TEXT, raftId INT)
RETURNS INT
LANGUAGE plpgsql
AS $$
DECLARE
    id INT := raftId;
BEGIN
    IF id IS NULL THEN
        INSERT INTO "Rafts" ("Raft_Name", "Environment_Id", "Raft_Configuration")
        VALUES (raftName, environmentId, raftConfiguration)
        RETURNING "Raft_Id" INTO id;
    ELSE
        UPDATE "Rafts"
           SET "Raft_Name" = raftName, "Environment_Id" = environmentId, "Raft_Configuration" = raftConfiguration
         WHERE "Raft_Id" = id;
    END IF;
    RETURN id;
END;
$$;

-- The raft's items and their versions go with it; applications that used it fall back to none.
CREATE OR REPLACE PROCEDURE "Rafts_DeleteRaft"(raftId INT)
LANGUAGE sql
AS $$
    UPDATE "Applications" SET "Raft_Id" = NULL WHERE "Raft_Id" = raftId;
    DELETE FROM "Rafts" WHERE "Raft_Id" = raftId;
$$;

CREATE OR REPLACE PROCEDURE "Rafts_DeleteRaftItemVersion"(raftItemId INT, versionNumber INT)
LANGUAGE sql
AS $$
    DELETE FROM "RaftItemVersions" WHERE "RaftItem_Id" = raftItemId AND "Version_Number" = versionNumber;
$$;

-- The items that the last raft analysis found, replaced whole on each run.
CREATE TABLE IF NOT EXISTS "DiscoveredRaftItems" (
    "Raft_Id" INT NOT NULL REFERENCES "Rafts" ("Raft_Id") ON DELETE CASCADE,
    "Application_Id" INT NOT NULL DEFAULT 0,
    "RaftItemType_Code" INT NOT NULL,
    "RaftItem_Name" VARCHAR(200) NOT NULL,
    "DisplayName_Text" TEXT NULL,
    "Description_Text" TEXT NULL,
    PRIMARY KEY ("Raft_Id", "Application_Id", "RaftItemType_Code", "RaftItem_Name")
);

-- items: a JSON array of objects with the DiscoveredRaftItems columns; names are kept once per
-- raft, application and type (any case).
CREATE OR REPLACE PROCEDURE "Rafts_RecordDiscoveredItems"(items TEXT)
LANGUAGE sql
AS $$
    DELETE FROM "DiscoveredRaftItems";
    INSERT INTO "DiscoveredRaftItems" ("Raft_Id", "Application_Id", "RaftItemType_Code", "RaftItem_Name", "DisplayName_Text", "Description_Text")
    SELECT DISTINCT ON (x."Raft_Id", COALESCE(x."Application_Id", 0), x."RaftItemType_Code", lower(x."RaftItem_Name"))
           x."Raft_Id", COALESCE(x."Application_Id", 0), x."RaftItemType_Code", x."RaftItem_Name", x."DisplayName_Text", x."Description_Text"
      FROM json_to_recordset(COALESCE(items, '[]')::json)
           AS x("Raft_Id" INT, "Application_Id" INT, "RaftItemType_Code" INT, "RaftItem_Name" VARCHAR, "DisplayName_Text" TEXT, "Description_Text" TEXT)
     WHERE EXISTS (SELECT 1 FROM "Rafts" r WHERE r."Raft_Id" = x."Raft_Id");
$$;
