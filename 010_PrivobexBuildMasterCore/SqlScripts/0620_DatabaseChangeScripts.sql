-- Database change scripts of an application, each tied to a release (or out of band without
-- one), and the executions that run them against a database connection.

CREATE OR REPLACE FUNCTION "DatabaseChangeScripts_GetChangeScript"(scriptId INT)
RETURNS SETOF "DatabaseChangeScripts_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "DatabaseChangeScripts_Extended" WHERE "Script_Id" = scriptId;
$$;

-- In release order, then by id. The release, the active flag, a count and isOutOfBand ('Y' the
-- scripts without a release, 'N' those with one) narrow the list.
CREATE OR REPLACE FUNCTION "DatabaseChangeScripts_GetChangeScripts"(applicationId INT, releaseNumber VARCHAR, active VARCHAR, maxCount INT, isOutOfBand VARCHAR)
RETURNS SETOF "DatabaseChangeScripts_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "DatabaseChangeScripts_Extended"
     WHERE "Application_Id" = applicationId
       AND (releaseNumber IS NULL OR "Release_Number" = releaseNumber)
       AND (active IS NULL OR "Active_Indicator" = active)
       AND (isOutOfBand IS NULL OR ("Release_Id" IS NULL) = (isOutOfBand = 'Y'))
     ORDER BY "Numeric_Release_Number" NULLS LAST, "Script_Id"
     LIMIT maxCount;
$$;

-- A new script when no id is given; the release is found by number in the application.
CREATE OR REPLACE PROCEDURE "DatabaseChangeScripts_CreateOrUpdateChangeScript"(applicationId INT, releaseNumber VARCHAR, scriptName VARCHAR, scriptText TEXT, active VARCHAR, groupName VARCHAR, scriptId INT)
LANGUAGE plpgsql
AS $$
DECLARE
    releaseId INT;
BEGIN
    SELECT "Release_Id" INTO releaseId FROM "Releases" WHERE "Application_Id" = applicationId AND "Release_Number" = NULLIF(releaseNumber, '');
    IF scriptId IS NULL THEN
        INSERT INTO "DatabaseChangeScripts" ("Application_Id", "Release_Id", "Script_Name", "Script_Text", "Active_Indicator", "Group_Name", "ModifiedOn_Date")
        VALUES (applicationId, releaseId, scriptName, scriptText, COALESCE(active, 'Y'), NULLIF(groupName, ''), (now() AT TIME ZONE 'UTC'));
    ELSE
        UPDATE "DatabaseChangeScripts"
           SET "Release_Id" = releaseId,
               "Script_Name" = scriptName,
               "Script_Text" = scriptText,
               "Active_Indicator" = COALESCE(active, "Active_Indicator"),
               "Group_Name" = NULLIF(groupName, ''),
               "ModifiedOn_Date" = (now() AT TIME ZONE 'UTC')
         WHERE "Script_Id" = scriptId;
    END IF;
END;
$$;

CREATE OR REPLACE PROCEDURE "DatabaseChangeScripts_DeleteChangeScript"(scriptId INT)
LANGUAGE sql
AS $$
    DELETE FROM "DatabaseChangeScripts" WHERE "Script_Id" = scriptId;
$$;

-- A pending change-script execution of the connection's application and environment, and its id.
CREATE OR REPLACE FUNCTION "DatabaseChangeScripts_CreateExecution"(databaseConnectionId INT, scriptIdsCsv TEXT)
RETURNS INT
LANGUAGE plpgsql
AS $$
DECLARE
    id INT;
BEGIN
    INSERT INTO "Executions" ("ExecutionMode_Code", "ExecutionRunState_Code", "Application_Id", "Environment_Id", "CreatedOn_Date", "Start_Date")
    SELECT 'D', 'P', c."Application_Id", c."Environment_Id", (now() AT TIME ZONE 'UTC'), (now() AT TIME ZONE 'UTC')
      FROM "DatabaseConnections" c WHERE c."DatabaseConnection_Id" = databaseConnectionId
    RETURNING "Execution_Id" INTO id;
    IF id IS NULL THEN
        RAISE EXCEPTION 'Database connection % does not exist.', databaseConnectionId;
    END IF;
    INSERT INTO "DatabaseChangeScriptExecutions" ("Execution_Id", "DatabaseConnection_Id", "ScriptIds_Csv")
    VALUES (id, databaseConnectionId, scriptIdsCsv);
    RETURN id;
END;
$$;

CREATE OR REPLACE FUNCTION "DatabaseChangeScripts_GetExecution"(executionId INT)
RETURNS SETOF "DatabaseChangeScriptExecutions_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "DatabaseChangeScriptExecutions_Extended" WHERE "Execution_Id" = executionId;
$$;
