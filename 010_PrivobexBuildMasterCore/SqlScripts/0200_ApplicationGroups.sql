-- Application groups: a tree of named groups that applications belong to.

CREATE OR REPLACE FUNCTION "ApplicationGroups_GetApplicationGroups"()
RETURNS SETOF "ApplicationGroups"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "ApplicationGroups" ORDER BY "ApplicationGroup_Name";
$$;

CREATE OR REPLACE FUNCTION "ApplicationGroups_GetApplicationGroup"(applicationGroupId INT)
RETURNS SETOF "ApplicationGroups"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "ApplicationGroups" WHERE "ApplicationGroup_Id" = applicationGroupId;
$$;

-- A new group when no id is given; a parent that is the group itself or one of its own
-- descendants is refused, so the tree stays a tree. A duplicate name fails on the unique key.
CREATE OR REPLACE PROCEDURE "ApplicationGroups_CreateOrUpdateApplicationGroup"(applicationGroupId INT, applicationGroupName VARCHAR, applicationGroupDescription TEXT, parentGroupId INT)
LANGUAGE plpgsql
AS $$
BEGIN
    IF applicationGroupId IS NULL THEN
        INSERT INTO "ApplicationGroups" ("ApplicationGroup_Name", "ApplicationGroup_Description", "Parent_ApplicationGroup_Id")
        VALUES (applicationGroupName, applicationGroupDescription, parentGroupId);
        RETURN;
    END IF;

    IF parentGroupId IS NOT NULL AND EXISTS (
        WITH RECURSIVE sub AS (
            SELECT applicationGroupId AS id
            UNION
            SELECT g."ApplicationGroup_Id" FROM "ApplicationGroups" g JOIN sub ON g."Parent_ApplicationGroup_Id" = sub.id
        )
        SELECT 1 FROM sub WHERE sub.id = parentGroupId) THEN
        RAISE EXCEPTION 'An application group cannot be its own parent or the parent of one of its parents.';
    END IF;

    UPDATE "ApplicationGroups"
       SET "ApplicationGroup_Name" = applicationGroupName,
           "ApplicationGroup_Description" = applicationGroupDescription,
           "Parent_ApplicationGroup_Id" = parentGroupId
     WHERE "ApplicationGroup_Id" = applicationGroupId;
END;
$$;

-- The group's id by name (any case); a new group when none has it; null for a blank name.
CREATE OR REPLACE FUNCTION "ApplicationGroups_GetOrCreateApplicationGroup"(applicationGroupName VARCHAR, parentGroupId INT)
RETURNS INT
LANGUAGE plpgsql
AS $$
DECLARE
    id INT;
BEGIN
    IF applicationGroupName IS NULL OR btrim(applicationGroupName) = '' THEN
        RETURN NULL;
    END IF;

    SELECT "ApplicationGroup_Id" INTO id
      FROM "ApplicationGroups"
     WHERE lower("ApplicationGroup_Name") = lower(btrim(applicationGroupName))
     ORDER BY "ApplicationGroup_Name" = btrim(applicationGroupName) DESC
     LIMIT 1;

    IF id IS NULL THEN
        INSERT INTO "ApplicationGroups" ("ApplicationGroup_Name", "Parent_ApplicationGroup_Id")
        VALUES (btrim(applicationGroupName), parentGroupId)
        RETURNING "ApplicationGroup_Id" INTO id;
    END IF;

    RETURN id;
END;
$$;

-- The group's applications and child groups move up to the group's own parent.
CREATE OR REPLACE PROCEDURE "ApplicationGroups_DeleteApplicationGroup"(applicationGroupId INT)
LANGUAGE plpgsql
AS $$
DECLARE
    parentId INT;
BEGIN
    SELECT "Parent_ApplicationGroup_Id" INTO parentId FROM "ApplicationGroups" WHERE "ApplicationGroup_Id" = applicationGroupId;
    UPDATE "Applications" SET "ApplicationGroup_Id" = parentId WHERE "ApplicationGroup_Id" = applicationGroupId;
    UPDATE "ApplicationGroups" SET "Parent_ApplicationGroup_Id" = parentId WHERE "Parent_ApplicationGroup_Id" = applicationGroupId;
    DELETE FROM "ApplicationGroups" WHERE "ApplicationGroup_Id" = applicationGroupId;
END;
$$;
