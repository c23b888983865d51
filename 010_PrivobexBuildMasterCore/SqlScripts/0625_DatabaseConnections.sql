-- Database connections of an application or global, optionally restricted to an environment.

CREATE OR REPLACE FUNCTION "DatabaseConnections_GetConnection"(databaseConnectionId INT)
RETURNS SETOF "DatabaseConnections_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "DatabaseConnections_Extended" WHERE "DatabaseConnection_Id" = databaseConnectionId;
$$;

-- Every connection, or those an application can use (its own and the global ones).
CREATE OR REPLACE FUNCTION "DatabaseConnections_GetConnections"(applicationId INT)
RETURNS SETOF "DatabaseConnections_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "DatabaseConnections_Extended"
     WHERE applicationId IS NULL OR "Application_Id" IS NULL OR "Application_Id" = applicationId
     ORDER BY "DatabaseConnection_Name";
$$;

CREATE OR REPLACE FUNCTION "DatabaseConnections_CreateOrUpdateConnection"(connectionName VARCHAR, description TEXT, configuration TEXT, serverId INT, applicationId INT, environmentId INT, restrictEnvironment VARCHAR, databaseConnectionId INT)
RETURNS INT
LANGUAGE plpgsql
AS $$
DECLARE
    id INT := databaseConnectionId;
BEGIN
    IF id IS NULL THEN
        INSERT INTO "DatabaseConnections" ("DatabaseConnection_Name", "DatabaseConnection_Description", "DatabaseConnection_Configuration", "ExecuteOn_Server_Id", "Application_Id", "Environment_Id", "RestrictEnvironment_Indicator")
        VALUES (connectionName, description, configuration, serverId, applicationId, environmentId, COALESCE(restrictEnvironment, 'N'))
        RETURNING "DatabaseConnection_Id" INTO id;
    ELSE
        UPDATE "DatabaseConnections"
           SET "DatabaseConnection_Name" = connectionName,
               "DatabaseConnection_Description" = description,
               "DatabaseConnection_Configuration" = configuration,
               "ExecuteOn_Server_Id" = serverId,
               "Application_Id" = applicationId,
               "Environment_Id" = environmentId,
               "RestrictEnvironment_Indicator" = COALESCE(restrictEnvironment, "RestrictEnvironment_Indicator")
         WHERE "DatabaseConnection_Id" = id;
    END IF;
    RETURN id;
END;
$$;

-- Its change-script executions go with it.
CREATE OR REPLACE PROCEDURE "DatabaseConnections_DeleteConnection"(databaseConnectionId INT)
LANGUAGE sql
AS $$
    DELETE FROM "DatabaseConnections" WHERE "DatabaseConnection_Id" = databaseConnectionId;
$$;
