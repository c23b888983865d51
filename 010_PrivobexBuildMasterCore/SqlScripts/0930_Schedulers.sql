-- What the service's resource monitors, scheduled promotions and event listeners record.

-- builds: a JSON array of {Scope_Text, CIBuild_Id, CIBuild_Number, CIBuild_Url, CIBuild_Date, Status_Text}
-- as the CI server lists them now; new builds are added, known ones updated (keeping the build they
-- were imported as).
CREATE OR REPLACE PROCEDURE "CIServerBuilds_UpdateBuilds"(secureResourceId INT, builds TEXT)
LANGUAGE sql
AS $$
    INSERT INTO "CIServerBuilds" ("SecureResource_Id", "Scope_Text", "CIBuild_Id", "CIBuild_Number", "CIBuild_Url", "CIBuild_Date", "Status_Text")
    SELECT DISTINCT ON (COALESCE(x."Scope_Text", ''), x."CIBuild_Id")
           secureResourceId, COALESCE(x."Scope_Text", ''), x."CIBuild_Id", x."CIBuild_Number", x."CIBuild_Url", x."CIBuild_Date", x."Status_Text"
      FROM json_to_recordset(COALESCE(builds, '[]')::json)
        AS x("Scope_Text" VARCHAR, "CIBuild_Id" VARCHAR, "CIBuild_Number" VARCHAR, "CIBuild_Url" TEXT, "CIBuild_Date" TIMESTAMP, "Status_Text" VARCHAR)
     WHERE x."CIBuild_Id" IS NOT NULL
    ON CONFLICT ("SecureResource_Id", "Scope_Text", "CIBuild_Id") DO UPDATE
       SET "CIBuild_Number" = EXCLUDED."CIBuild_Number",
           "CIBuild_Url" = EXCLUDED."CIBuild_Url",
           "CIBuild_Date" = EXCLUDED."CIBuild_Date",
           "Status_Text" = EXCLUDED."Status_Text";
$$;

-- The events that a pipeline stage deployment raises: when it starts and when it ends. The event
-- listener dispatcher runs the listeners of each occurrence.
INSERT INTO "Events" ("Event_Code", "Event_Description") VALUES
    ('DeploymentStarted', 'Deployment started'),
    ('DeploymentEnded', 'Deployment ended')
ON CONFLICT ("Event_Code") DO NOTHING;

-- Records an occurrence of a deployment event, with the build, release and stage it deploys as details.
CREATE OR REPLACE FUNCTION "__Executions_RaiseDeploymentEvent"()
RETURNS trigger
LANGUAGE plpgsql
AS $$
DECLARE
    eventCode VARCHAR(20) := CASE NEW."ExecutionRunState_Code" WHEN 'X' THEN 'DeploymentStarted' ELSE 'DeploymentEnded' END;
    occurrenceId INT;
    d RECORD;
BEGIN
    SELECT b."Build_Id", b."Build_Number", b."Release_Id", r."Release_Number", p."PipelineStage_Name", p."Promotion_Id", a."ApplicationGroup_Id"
      INTO d
      FROM "PipelineStageDeploymentExecutions" x
      JOIN "BuildPromotions" p ON p."Promotion_Id" = x."Promotion_Id"
      JOIN "Builds" b ON b."Build_Id" = p."Build_Id"
      LEFT JOIN "Releases" r ON r."Release_Id" = b."Release_Id"
      LEFT JOIN "Applications" a ON a."Application_Id" = b."Application_Id"
     WHERE x."Execution_Id" = NEW."Execution_Id";
    IF NOT FOUND THEN
        RETURN NULL;
    END IF;

    INSERT INTO "EventOccurences" ("Event_Code", "Occurence_Date", "User_Name", "ApplicationGroup_Id", "Application_Id", "Environment_Id", "Release_Id", "Build_Id", "Execution_Id")
    VALUES (eventCode, now() AT TIME ZONE 'UTC', NEW."CreatedBy_User_Name", d."ApplicationGroup_Id", NEW."Application_Id", NEW."Environment_Id", d."Release_Id", d."Build_Id", NEW."Execution_Id")
    RETURNING "EventOccurence_Id" INTO occurrenceId;

    INSERT INTO "EventOccurenceDetails" ("EventOccurence_Id", "Detail_Name", "Detail_Value")
    SELECT occurrenceId, v.n, v.val
      FROM (VALUES ('Execution_Id', NEW."Execution_Id"::TEXT),
                   ('Promotion_Id', d."Promotion_Id"::TEXT),
                   ('Release_Number', d."Release_Number"),
                   ('Build_Number', d."Build_Number"),
                   ('PipelineStage_Name', d."PipelineStage_Name"),
                   ('ExecutionStatus_Code', NEW."ExecutionStatus_Code"::TEXT)) AS v(n, val)
     WHERE v.val IS NOT NULL;
    RETURN NULL;
END;
$$;

DROP TRIGGER IF EXISTS "Executions_RaiseDeploymentEvents" ON "Executions";
CREATE TRIGGER "Executions_RaiseDeploymentEvents"
AFTER UPDATE OF "ExecutionRunState_Code" ON "Executions"
FOR EACH ROW
WHEN (NEW."ExecutionRunState_Code" IN ('X', 'C') AND OLD."ExecutionRunState_Code" IS DISTINCT FROM NEW."ExecutionRunState_Code")
EXECUTE FUNCTION "__Executions_RaiseDeploymentEvent"();
