-- Items of database rafts, for DatabaseRaftRepository2: every write adds a numbered version, and the
-- item row holds the latest. An item belongs to a raft and to an application, or is global (null).
-- Deleting marks the item deleted; writing it again brings it back with its earlier versions.

CREATE OR REPLACE FUNCTION "Rafts_GetRaftItems"(raftId INT, applicationId INT)
RETURNS TABLE ("RaftItem_Id" INT, "RaftItemType_Code" INT, "RaftItem_Name" VARCHAR, "Content_Bytes" BYTEA,
               "ModifiedOn_Date" TIMESTAMP, "ModifiedBy_User_Name" VARCHAR, "Version_Number" INT)
LANGUAGE sql STABLE
AS $$
    SELECT i."RaftItem_Id", i."RaftItemType_Code", i."RaftItem_Name", i."Content_Bytes", i."ModifiedOn_Date", i."ModifiedBy_User_Name",
           COALESCE((SELECT max(v."Version_Number") FROM "RaftItemVersions" v WHERE v."RaftItem_Id" = i."RaftItem_Id"), 1)
      FROM "RaftItems" i
     WHERE i."Raft_Id" = raftId AND i."Application_Id" IS NOT DISTINCT FROM applicationId AND i."Deleted_Indicator" = 'N'
     ORDER BY i."RaftItemType_Code", i."RaftItem_Name";
$$;

-- Every version of the item, the latest first; none when it does not exist or is deleted.
CREATE OR REPLACE FUNCTION "Rafts_GetRaftItemVersions"(raftId INT, applicationId INT, raftItemTypeCode INT, raftItemName VARCHAR)
RETURNS TABLE ("RaftItem_Id" INT, "RaftItemType_Code" INT, "RaftItem_Name" VARCHAR, "Content_Bytes" BYTEA,
               "ModifiedOn_Date" TIMESTAMP, "ModifiedBy_User_Name" VARCHAR, "Version_Number" INT)
LANGUAGE sql STABLE
AS $$
    SELECT i."RaftItem_Id", i."RaftItemType_Code", i."RaftItem_Name", v."Content_Bytes", v."ModifiedOn_Date", v."ModifiedBy_User_Name", v."Version_Number"
      FROM "RaftItems" i JOIN "RaftItemVersions" v ON v."RaftItem_Id" = i."RaftItem_Id"
     WHERE i."Raft_Id" = raftId AND i."Application_Id" IS NOT DISTINCT FROM applicationId
       AND i."RaftItemType_Code" = raftItemTypeCode AND i."RaftItem_Name" = raftItemName AND i."Deleted_Indicator" = 'N'
     ORDER BY v."Version_Number" DESC;
$$;

-- Stores the content as the item's next version (the first for a new item).
CREATE OR REPLACE PROCEDURE "Rafts_WriteRaftItem"(raftId INT, applicationId INT, raftItemTypeCode INT, raftItemName VARCHAR, content BYTEA, modifiedDate TIMESTAMP, userName VARCHAR)
LANGUAGE plpgsql
AS $$
DECLARE
    itemId INT;
BEGIN
    SELECT "RaftItem_Id" INTO itemId FROM "RaftItems"
     WHERE "Raft_Id" = raftId AND "Application_Id" IS NOT DISTINCT FROM applicationId
       AND "RaftItemType_Code" = raftItemTypeCode AND "RaftItem_Name" = raftItemName
       FOR UPDATE;

    IF itemId IS NULL THEN
        INSERT INTO "RaftItems" ("Raft_Id", "Application_Id", "RaftItemType_Code", "RaftItem_Name", "Content_Bytes", "ModifiedOn_Date", "ModifiedBy_User_Name")
        VALUES (raftId, applicationId, raftItemTypeCode, raftItemName, content, modifiedDate, userName)
        RETURNING "RaftItem_Id" INTO itemId;
    ELSE
        UPDATE "RaftItems" SET "Content_Bytes" = content, "ModifiedOn_Date" = modifiedDate, "ModifiedBy_User_Name" = userName, "Deleted_Indicator" = 'N'
         WHERE "RaftItem_Id" = itemId;
    END IF;

    INSERT INTO "RaftItemVersions" ("RaftItem_Id", "Version_Number", "Content_Bytes", "ModifiedOn_Date", "ModifiedBy_User_Name")
    SELECT itemId, COALESCE(max("Version_Number"), 0) + 1, content, modifiedDate, userName
      FROM "RaftItemVersions" WHERE "RaftItem_Id" = itemId;
END;
$$;

CREATE OR REPLACE PROCEDURE "Rafts_DeleteRaftItem"(raftId INT, applicationId INT, raftItemTypeCode INT, raftItemName VARCHAR)
LANGUAGE sql
AS $$
    UPDATE "RaftItems" SET "Deleted_Indicator" = 'Y'
     WHERE "Raft_Id" = raftId AND "Application_Id" IS NOT DISTINCT FROM applicationId
       AND "RaftItemType_Code" = raftItemTypeCode AND "RaftItem_Name" = raftItemName;
$$;

-- Renames the item with its versions; a deleted item of the new name is dropped first, and a live
-- one fails on the unique name.
CREATE OR REPLACE PROCEDURE "Rafts_RenameRaftItem"(raftId INT, applicationId INT, raftItemTypeCode INT, raftItemName VARCHAR, newRaftItemName VARCHAR)
LANGUAGE sql
AS $$
    DELETE FROM "RaftItems"
     WHERE "Raft_Id" = raftId AND "Application_Id" IS NOT DISTINCT FROM applicationId
       AND "RaftItemType_Code" = raftItemTypeCode AND "RaftItem_Name" = newRaftItemName AND "Deleted_Indicator" = 'Y';
    UPDATE "RaftItems" SET "RaftItem_Name" = newRaftItemName
     WHERE "Raft_Id" = raftId AND "Application_Id" IS NOT DISTINCT FROM applicationId
       AND "RaftItemType_Code" = raftItemTypeCode AND "RaftItem_Name" = raftItemName;
$$;

-- The applications that have items in the raft: the raft's projects.
CREATE OR REPLACE FUNCTION "Rafts_GetRaftProjects"(raftId INT)
RETURNS TABLE ("Application_Id" INT, "Application_Name" VARCHAR)
LANGUAGE sql STABLE
AS $$
    SELECT DISTINCT a."Application_Id", a."Application_Name"
      FROM "RaftItems" i JOIN "Applications" a ON a."Application_Id" = i."Application_Id"
     WHERE i."Raft_Id" = raftId AND i."Deleted_Indicator" = 'N'
     ORDER BY a."Application_Name";
$$;
