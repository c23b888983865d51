-- User directories: where users and groups come from (the built-in one keeps them in this
-- database); each has its persisted configuration and can be switched off.

CREATE OR REPLACE FUNCTION "UserDirectories_GetDirectories"()
RETURNS SETOF "UserDirectories"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "UserDirectories" ORDER BY "Order_Sequence" NULLS LAST, "UserDirectory_Id";
$$;

-- A new directory (enabled) when no row has the id, which may be given (as for the built-in
-- directory, id 1); else its name, configuration and order change. Returns the directory's id.
CREATE OR REPLACE FUNCTION "UserDirectories_CreateOrUpdateDirectory"(userDirectoryName VARCHAR, userDirectoryConfiguration TEXT, orderSequence INT, userDirectoryId INT)
RETURNS INT
LANGUAGE plpgsql
AS $$
DECLARE
    id INT;
BEGIN
    UPDATE "UserDirectories"
       SET "UserDirectory_Name" = userDirectoryName,
           "UserDirectory_Configuration" = userDirectoryConfiguration,
           "Order_Sequence" = COALESCE(orderSequence, "Order_Sequence")
     WHERE "UserDirectory_Id" = userDirectoryId
    RETURNING "UserDirectory_Id" INTO id;

    IF id IS NULL THEN
        INSERT INTO "UserDirectories" ("UserDirectory_Id", "UserDirectory_Name", "UserDirectory_Configuration", "Order_Sequence")
        VALUES (COALESCE(userDirectoryId, nextval(pg_get_serial_sequence('"UserDirectories"', 'UserDirectory_Id'))::INT), userDirectoryName, userDirectoryConfiguration, orderSequence)
        RETURNING "UserDirectory_Id" INTO id;
        -- An id given from outside moves the sequence past it, so later new rows don't collide.
        PERFORM setval(pg_get_serial_sequence('"UserDirectories"', 'UserDirectory_Id'), (SELECT MAX("UserDirectory_Id") FROM "UserDirectories"));
    END IF;

    RETURN id;
END;
$$;

CREATE OR REPLACE PROCEDURE "UserDirectories_SetEnabled"(userDirectoryId INT, enabledIndicator VARCHAR)
LANGUAGE sql
AS $$
    UPDATE "UserDirectories" SET "Enabled_Indicator" = enabledIndicator WHERE "UserDirectory_Id" = userDirectoryId;
$$;

CREATE OR REPLACE PROCEDURE "UserDirectories_DeleteDirectory"(userDirectoryId INT)
LANGUAGE sql
AS $$
    DELETE FROM "UserDirectories" WHERE "UserDirectory_Id" = userDirectoryId;
$$;
