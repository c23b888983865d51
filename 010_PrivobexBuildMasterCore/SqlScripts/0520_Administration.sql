-- What the notification bar warns of, database information and statistics, and the
-- administrators' direct status edits.

-- One <Alerts> element: attributes IgnoreServiceWarning (the Web.IgnoreServiceWarning setting),
-- ErrorsInLog (an error-level message is in the log), ServersInErrorStatus and TotalServers
-- (active servers); a <ManualAction AssignedTo_Principal_Name=".."/> for each open manual action
-- and an <Execution ExecutionId ApplicationId ApplicationName ReleaseName PipelineStageName/> for
-- each deployment to a pipeline stage that is running.
CREATE OR REPLACE FUNCTION "BuildMaster_GetAlerts"()
RETURNS TEXT
LANGUAGE sql STABLE
AS $$
    SELECT XMLELEMENT(NAME "Alerts",
        XMLATTRIBUTES(
            COALESCE((SELECT lower("Value_Text") IN ('true', '1') FROM "Configuration" WHERE "Key_Name" = 'Web.IgnoreServiceWarning'), FALSE) AS "IgnoreServiceWarning",
            EXISTS (SELECT 1 FROM "LogMessages" WHERE "Message_Level" >= 30) AS "ErrorsInLog",
            (SELECT COUNT(*) FROM "Servers" WHERE "Deleted_Indicator" = 'N' AND "Active_Indicator" = 'Y' AND "ServerStatus_Code" = 'ERROR') AS "ServersInErrorStatus",
            (SELECT COUNT(*) FROM "Servers" WHERE "Deleted_Indicator" = 'N' AND "Active_Indicator" = 'Y') AS "TotalServers"),
        (SELECT XMLAGG(XMLELEMENT(NAME "ManualAction", XMLATTRIBUTES(m."AssignedTo_Principal_Name" AS "AssignedTo_Principal_Name")))
           FROM "ManualActionsInProgress_Extended" m
          WHERE m."ActionComplete_Indicator" = 'N' AND m."AssignedTo_Principal_Name" IS NOT NULL),
        (SELECT XMLAGG(XMLELEMENT(NAME "Execution", XMLATTRIBUTES(
                    d."Execution_Id" AS "ExecutionId", d."Application_Id" AS "ApplicationId", d."Application_Name" AS "ApplicationName",
                    COALESCE(d."Release_Name", d."Release_Number") AS "ReleaseName", d."PipelineStage_Name" AS "PipelineStageName"))
                ORDER BY d."Execution_Id")
           FROM "PipelineStageDeploymentExecutions_Extended" d
          WHERE d."ExecutionRunState_Code" = 'X')
    )::TEXT;
$$;

CREATE OR REPLACE FUNCTION "Database_GetInfo"()
RETURNS SETOF "DatabaseInfo_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "DatabaseInfo_Extended";
$$;

-- Refreshes the planner statistics of every table.
CREATE OR REPLACE PROCEDURE "Database_UpdateStats"()
LANGUAGE plpgsql
AS $$
BEGIN
    ANALYZE;
END;
$$;

CREATE OR REPLACE PROCEDURE "AdminEdit_UpdateBuildStatus"(buildId INT, buildStatusName VARCHAR)
LANGUAGE sql
AS $$
    UPDATE "Builds" SET "BuildStatus_Name" = buildStatusName WHERE "Build_Id" = buildId;
$$;

CREATE OR REPLACE PROCEDURE "AdminEdit_UpdateExecutionStatus"(executionId INT, executionStatusCode VARCHAR)
LANGUAGE sql
AS $$
    UPDATE "Executions" SET "ExecutionStatus_Code" = executionStatusCode WHERE "Execution_Id" = executionId;
$$;

CREATE OR REPLACE PROCEDURE "AdminEdit_UpdateReleaseStatus"(applicationId INT, releaseNumber VARCHAR, releaseStatusName VARCHAR)
LANGUAGE sql
AS $$
    UPDATE "Releases" SET "ReleaseStatus_Name" = releaseStatusName WHERE "Application_Id" = applicationId AND "Release_Number" = releaseNumber;
$$;
