-- Security: roles ("tasks" on the pages) and the built-in tasks they grant, privileges that give
-- a role to a user or group (optionally scoped to an application group, application or
-- environment), and the named users that a user-limited licence counts.

CREATE OR REPLACE FUNCTION "Security_GetTasks"()
RETURNS SETOF "Tasks"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Tasks" ORDER BY "Task_Id";
$$;

-- Every role, or the one whose id is given; by name.
CREATE OR REPLACE FUNCTION "Security_GetRoles"(roleId INT)
RETURNS SETOF "Roles_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Roles_Extended" WHERE roleId IS NULL OR "Role_Id" = roleId ORDER BY "Role_Name";
$$;

CREATE OR REPLACE FUNCTION "Security_GetRoleTasks"(roleId INT)
RETURNS SETOF "RoleTasks_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "RoleTasks_Extended" WHERE roleId IS NULL OR "Role_Id" = roleId ORDER BY "Role_Name", "Task_Id";
$$;

-- A new role when no id is given, else the role renamed; either way its tasks become exactly the
-- ids of the comma-separated list that name a task. A name another role has fails on the unique key.
CREATE OR REPLACE FUNCTION "Security_CreateOrUpdateRole"(roleId INT, roleName VARCHAR, roleDescription TEXT, tasksCsv TEXT)
RETURNS INT
LANGUAGE plpgsql
AS $$
DECLARE
    id INT := roleId;
BEGIN
    IF id IS NULL THEN
        INSERT INTO "Roles" ("Role_Name", "Role_Description") VALUES (roleName, roleDescription)
        RETURNING "Role_Id" INTO id;
    ELSE
        UPDATE "Roles" SET "Role_Name" = roleName, "Role_Description" = roleDescription WHERE "Role_Id" = id;
        IF NOT FOUND THEN
            RAISE EXCEPTION 'Role % does not exist.', id;
        END IF;
        DELETE FROM "RoleTasks" WHERE "Role_Id" = id;
    END IF;

    INSERT INTO "RoleTasks" ("Role_Id", "Task_Id")
    SELECT DISTINCT id, t."Task_Id"
      FROM regexp_split_to_table(COALESCE(tasksCsv, ''), '\s*,\s*') AS s(v)
      JOIN "Tasks" t ON s.v ~ '^\d+$' AND t."Task_Id" = s.v::INT;

    RETURN id;
END;
$$;

-- The role's task links and privileges go with it (foreign keys).
CREATE OR REPLACE PROCEDURE "Security_DeleteRole"(roleId INT)
LANGUAGE sql
AS $$
    DELETE FROM "Roles" WHERE "Role_Id" = roleId;
$$;

-- Privileges are not kept per user directory: every privilege counts for whichever directory is
-- in use, so the directory argument selects them all. An application id keeps only the privileges
-- scoped to that application.
CREATE OR REPLACE FUNCTION "Security_GetPrivileges"(userDirectoryId INT, applicationId INT)
RETURNS SETOF "Privileges_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Privileges_Extended"
     WHERE applicationId IS NULL OR "Application_Id" = applicationId
     ORDER BY "Role_Name", "Principal_Name", "Privilege_Id";
$$;

-- Grants (G) or denies (D) a role to a principal. The callers name every principal in
-- groupName with groupSource U (user) or G (group); a userName is a user. The same privilege
-- given twice is kept once.
CREATE OR REPLACE PROCEDURE "Security_AddPrivilege"(userName VARCHAR, groupName VARCHAR, groupSource VARCHAR, roleId INT, applicationGroupId INT, applicationId INT, environmentId INT, privilegeTypeCode VARCHAR)
LANGUAGE plpgsql
AS $$
DECLARE
    principalType CHAR(1) := CASE WHEN userName IS NOT NULL THEN 'U' ELSE COALESCE(groupSource, 'G') END;
    principalName VARCHAR := COALESCE(userName, groupName);
BEGIN
    IF principalName IS NULL THEN
        RAISE EXCEPTION 'A privilege needs a user or group name.';
    END IF;

    INSERT INTO "Privileges" ("PrincipalType_Code", "Principal_Name", "Role_Id", "ApplicationGroup_Id", "Application_Id", "Environment_Id", "PrivilegeType_Code")
    SELECT principalType, principalName, roleId, applicationGroupId, applicationId, environmentId, COALESCE(privilegeTypeCode, 'G')
     WHERE NOT EXISTS (
        SELECT 1 FROM "Privileges" p
         WHERE p."PrincipalType_Code" = principalType AND p."Principal_Name" = principalName AND p."Role_Id" = roleId
           AND p."ApplicationGroup_Id" IS NOT DISTINCT FROM applicationGroupId
           AND p."Application_Id" IS NOT DISTINCT FROM applicationId
           AND p."Environment_Id" IS NOT DISTINCT FROM environmentId
           AND p."PrivilegeType_Code" = COALESCE(privilegeTypeCode, 'G'));
END;
$$;

CREATE OR REPLACE PROCEDURE "Security_RemovePrivilege"(privilegeId INT)
LANGUAGE sql
AS $$
    DELETE FROM "Privileges" WHERE "Privilege_Id" = privilegeId;
$$;

-- Named users: the first access of each user while a licence limits their number. Removing one
-- marks it inactive, so that the list shows only the users still counted.
CREATE OR REPLACE PROCEDURE "Security_AddNamedUser"(userName VARCHAR)
LANGUAGE sql
AS $$
    INSERT INTO "NamedUsers" ("User_Name", "LastAccessed_Date", "Active_Indicator")
    VALUES (userName, NOW() AT TIME ZONE 'UTC', 'Y')
    ON CONFLICT ("User_Name") DO UPDATE SET "LastAccessed_Date" = EXCLUDED."LastAccessed_Date", "Active_Indicator" = 'Y';
$$;

CREATE OR REPLACE FUNCTION "Security_GetNamedUser"(userName VARCHAR, activeIndicator VARCHAR)
RETURNS SETOF "NamedUsers"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "NamedUsers"
     WHERE "User_Name" = userName AND (activeIndicator IS NULL OR "Active_Indicator" = activeIndicator);
$$;

CREATE OR REPLACE FUNCTION "Security_GetNamedUsers"()
RETURNS SETOF "NamedUsers"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "NamedUsers" WHERE "Active_Indicator" = 'Y' ORDER BY "User_Name";
$$;

CREATE OR REPLACE PROCEDURE "Security_RemoveNamedUser"(userName VARCHAR)
LANGUAGE sql
AS $$
    UPDATE "NamedUsers" SET "Active_Indicator" = 'N' WHERE "User_Name" = userName;
$$;
