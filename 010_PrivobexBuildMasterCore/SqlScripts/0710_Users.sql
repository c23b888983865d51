-- Users and groups of the built-in user directory.

-- Two result sets: the users (every user, or the one named) and their group memberships.
CREATE OR REPLACE FUNCTION "Users_GetUsers"(userName VARCHAR)
RETURNS SETOF refcursor
LANGUAGE plpgsql
AS $$
DECLARE
    users refcursor;
    userGroups refcursor;
BEGIN
    OPEN users FOR
        SELECT * FROM "Users" WHERE userName IS NULL OR "User_Name" = userName ORDER BY "User_Name";
    RETURN NEXT users;
    OPEN userGroups FOR
        SELECT * FROM "UserGroups" WHERE userName IS NULL OR "User_Name" = userName ORDER BY "User_Name", "Group_Name";
    RETURN NEXT userGroups;
END;
$$;

CREATE OR REPLACE FUNCTION "Users_GetUserGroups"(userName VARCHAR)
RETURNS SETOF "UserGroups"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "UserGroups" WHERE userName IS NULL OR "User_Name" = userName ORDER BY "User_Name", "Group_Name";
$$;

CREATE OR REPLACE FUNCTION "Users_GetGroups"()
RETURNS SETOF "Groups"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Groups" ORDER BY "Group_Name";
$$;

CREATE OR REPLACE FUNCTION "Users_GetUsersInGroup"(groupName VARCHAR)
RETURNS SETOF "Users"
LANGUAGE sql STABLE
AS $$
    SELECT u.* FROM "Users" u JOIN "UserGroups" ug ON ug."User_Name" = u."User_Name"
     WHERE ug."Group_Name" = groupName
     ORDER BY u."User_Name";
$$;

-- A group name that exists fails on the primary key.
CREATE OR REPLACE PROCEDURE "Users_CreateGroup"(groupName VARCHAR)
LANGUAGE sql
AS $$
    INSERT INTO "Groups" ("Group_Name") VALUES (groupName);
$$;

-- Adds the user or changes its names (the password stays), and makes its groups exactly those of
-- <groups><group>name</group>…</groups>; a group named there that does not exist is created.
CREATE OR REPLACE PROCEDURE "Users_CreateOrUpdateUser"(userName VARCHAR, displayName VARCHAR, emailAddress VARCHAR, groupsXml TEXT)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "Users" ("User_Name", "Display_Name", "Email_Address")
    VALUES (userName, displayName, emailAddress)
    ON CONFLICT ("User_Name") DO UPDATE SET "Display_Name" = EXCLUDED."Display_Name", "Email_Address" = EXCLUDED."Email_Address";

    DELETE FROM "UserGroups" WHERE "User_Name" = userName;

    IF groupsXml IS NOT NULL AND btrim(groupsXml) <> '' THEN
        INSERT INTO "Groups" ("Group_Name")
        SELECT DISTINCT btrim(x.name)
          FROM XMLTABLE('/groups/group' PASSING XMLPARSE(DOCUMENT groupsXml) COLUMNS name TEXT PATH '.') AS x
         WHERE btrim(x.name) <> ''
        ON CONFLICT DO NOTHING;

        INSERT INTO "UserGroups" ("User_Name", "Group_Name")
        SELECT DISTINCT userName, btrim(x.name)
          FROM XMLTABLE('/groups/group' PASSING XMLPARSE(DOCUMENT groupsXml) COLUMNS name TEXT PATH '.') AS x
         WHERE btrim(x.name) <> '';
    END IF;
END;
$$;

-- The user's memberships go with it (foreign key), and so do the privileges given to it.
CREATE OR REPLACE PROCEDURE "Users_DeleteUser"(userName VARCHAR)
LANGUAGE sql
AS $$
    DELETE FROM "Privileges" WHERE "PrincipalType_Code" = 'U' AND "Principal_Name" = userName;
    DELETE FROM "Users" WHERE "User_Name" = userName;
$$;

-- The group's memberships go with it (foreign key), and so do the privileges given to it.
CREATE OR REPLACE PROCEDURE "Users_DeleteGroup"(groupName VARCHAR)
LANGUAGE sql
AS $$
    DELETE FROM "Privileges" WHERE "PrincipalType_Code" = 'G' AND "Principal_Name" = groupName;
    DELETE FROM "Groups" WHERE "Group_Name" = groupName;
$$;
