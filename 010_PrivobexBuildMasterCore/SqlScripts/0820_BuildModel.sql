-- What the build and release models read and write: notes (with who changed them last), approvals
-- received, stage deployments, and creating, promoting, deploying and rejecting builds.

ALTER TABLE "BuildNotes" ADD COLUMN IF NOT EXISTS "ModifiedOn_Date" TIMESTAMP NULL;
ALTER TABLE "BuildNotes" ADD COLUMN IF NOT EXISTS "ModifiedBy_User_Name" VARCHAR(50) NULL;
ALTER TABLE "ReleaseNotes" ADD COLUMN IF NOT EXISTS "ModifiedOn_Date" TIMESTAMP NULL;
ALTER TABLE "ReleaseNotes" ADD COLUMN IF NOT EXISTS "ModifiedBy_User_Name" VARCHAR(50) NULL;

CREATE OR REPLACE VIEW "ReleaseNotes_Extended" AS
SELECT n."Release_Id",
       n."ReleaseNote_Sequence",
       n."Build_Id",
       b."Build_Number",
       n."Notes_Text",
       n."CreatedOn_Date",
       n."CreatedBy_User_Name",
       r."Application_Id",
       r."Release_Name",
       COALESCE(n."ModifiedOn_Date", n."CreatedOn_Date") AS "ModifiedOn_Date",
       n."ModifiedBy_User_Name"
  FROM "ReleaseNotes" n
  JOIN "Releases" r ON r."Release_Id" = n."Release_Id"
  LEFT JOIN "Builds" b ON b."Build_Id" = n."Build_Id";

CREATE OR REPLACE VIEW "BuildNotes_Extended" AS
SELECT n."Build_Id",
       n."BuildNote_Sequence",
       b."Build_Number",
       b."Application_Id",
       b."Release_Id",
       r."Release_Name",
       n."Notes_Text",
       n."CreatedOn_Date",
       n."CreatedBy_User_Name",
       COALESCE(n."ModifiedOn_Date", n."CreatedOn_Date") AS "ModifiedOn_Date",
       n."ModifiedBy_User_Name"
  FROM "BuildNotes" n
  JOIN "Builds" b ON b."Build_Id" = n."Build_Id"
  LEFT JOIN "Releases" r ON r."Release_Id" = b."Release_Id";

DROP FUNCTION IF EXISTS "Builds_GetBuildNote"(INT, INT);
CREATE OR REPLACE FUNCTION "Builds_GetBuildNote"(buildId INT, sequenceNumber INT)
RETURNS SETOF "BuildNotes_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "BuildNotes_Extended" WHERE "Build_Id" = buildId AND "BuildNote_Sequence" = sequenceNumber;
$$;

CREATE OR REPLACE FUNCTION "Builds_GetBuildNotes"(buildId INT)
RETURNS SETOF "BuildNotes_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "BuildNotes_Extended" WHERE "Build_Id" = buildId ORDER BY "BuildNote_Sequence";
$$;

CREATE OR REPLACE FUNCTION "Releases_GetReleaseNotes"(releaseId INT)
RETURNS SETOF "ReleaseNotes_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "ReleaseNotes_Extended" WHERE "Release_Id" = releaseId ORDER BY "ReleaseNote_Sequence";
$$;

-- An edit stamps the note as modified.
CREATE OR REPLACE PROCEDURE "Builds_CreateOrUpdateBuildNote"(buildId INT, notesText TEXT, sequenceNumber INT)
LANGUAGE sql
AS $$
    INSERT INTO "BuildNotes" ("Build_Id", "BuildNote_Sequence", "Notes_Text", "CreatedOn_Date")
    SELECT buildId, COALESCE(sequenceNumber, (SELECT COALESCE(MAX(n."BuildNote_Sequence"), 0) + 1 FROM "BuildNotes" n WHERE n."Build_Id" = buildId)),
           notesText, (now() AT TIME ZONE 'UTC')
    ON CONFLICT ("Build_Id", "BuildNote_Sequence") DO UPDATE SET "Notes_Text" = EXCLUDED."Notes_Text", "ModifiedOn_Date" = (now() AT TIME ZONE 'UTC');
$$;

CREATE OR REPLACE PROCEDURE "Releases_CreateOrUpdateReleaseNote"(releaseId INT, notesText TEXT, buildId INT, sequenceNumber INT)
LANGUAGE plpgsql
AS $$
BEGIN
    IF sequenceNumber IS NULL THEN
        INSERT INTO "ReleaseNotes" ("Release_Id", "ReleaseNote_Sequence", "Build_Id", "Notes_Text", "CreatedOn_Date")
        VALUES (releaseId,
                (SELECT COALESCE(MAX("ReleaseNote_Sequence"), 0) + 1 FROM "ReleaseNotes" WHERE "Release_Id" = releaseId),
                buildId, notesText, (now() AT TIME ZONE 'UTC'));
    ELSE
        UPDATE "ReleaseNotes" SET "Notes_Text" = notesText, "Build_Id" = buildId, "ModifiedOn_Date" = (now() AT TIME ZONE 'UTC')
         WHERE "Release_Id" = releaseId AND "ReleaseNote_Sequence" = sequenceNumber;
    END IF;
END;
$$;

-- The manual approvals the build received, in the order they came.
CREATE OR REPLACE FUNCTION "Promotions_GetApprovals"(buildId INT)
RETURNS SETOF "BuildPromotionApprovals"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "BuildPromotionApprovals" WHERE "Build_Id" = buildId ORDER BY "Approved_Date", "Approval_Id";
$$;

-- The deployments of the build to its stages, latest first.
CREATE OR REPLACE FUNCTION "Builds_GetStageExecutions"(buildId INT)
RETURNS SETOF "PipelineStageDeploymentExecutions_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "PipelineStageDeploymentExecutions_Extended" WHERE "Build_Id" = buildId ORDER BY "ExecutionStart_Date" DESC, "Execution_Id" DESC;
$$;

-- A new build of the application (in the release, by its number, when given). Without a number
-- the build takes the next sequence number; a duplicate number fails on the unique index.
CREATE OR REPLACE FUNCTION "Builds_CreateBuild"(applicationId INT, releaseNumber VARCHAR, buildNumber VARCHAR, pipelineName VARCHAR, userName VARCHAR)
RETURNS INT
LANGUAGE plpgsql
AS $$
DECLARE
    releaseId INT;
    seq INT;
    id INT;
BEGIN
    IF releaseNumber IS NOT NULL THEN
        SELECT "Release_Id" INTO releaseId FROM "Releases" WHERE "Application_Id" = applicationId AND "Release_Number" = releaseNumber;
        IF releaseId IS NULL THEN
            RAISE EXCEPTION 'Release % of application % does not exist.', releaseNumber, applicationId;
        END IF;
    END IF;
    SELECT COALESCE(MAX("Build_Sequence"), 0) + 1 INTO seq
      FROM "Builds" WHERE "Application_Id" = applicationId AND "Release_Id" IS NOT DISTINCT FROM releaseId;
    INSERT INTO "Builds" ("Application_Id", "Release_Id", "Build_Number", "Build_Sequence", "Pipeline_Name", "CreatedOn_Date", "CreatedBy_User_Name")
    VALUES (applicationId, releaseId, COALESCE(buildNumber, seq::text), seq, pipelineName, now() AT TIME ZONE 'UTC', userName)
    RETURNING "Build_Id" INTO id;
    RETURN id;
END;
$$;

-- Promotes the build to the stage and clears its schedule to that stage (the scheduled-promotion
-- runner relies on that); returns the promotion.
CREATE OR REPLACE FUNCTION "Builds_PromoteBuild"(buildId INT, pipelineStageName VARCHAR, userName VARCHAR, forced VARCHAR, comments TEXT)
RETURNS INT
LANGUAGE plpgsql
AS $$
DECLARE
    id INT;
BEGIN
    INSERT INTO "BuildPromotions" ("Build_Id", "PipelineStage_Name", "Promoted_Date", "PromotedBy_User_Name", "Forced_Indicator", "Comments_Text")
    VALUES (buildId, pipelineStageName, now() AT TIME ZONE 'UTC', userName, COALESCE(forced, 'N'), comments)
    RETURNING "Promotion_Id" INTO id;
    DELETE FROM "BuildPromotionsScheduled" WHERE "Build_Id" = buildId AND "PipelineStage_Name" = pipelineStageName;
    RETURN id;
END;
$$;

-- A pending deployment of the promotion, starting at the date given (now when none); the
-- variables (when given) go with the promotion.
CREATE OR REPLACE FUNCTION "Builds_CreateStageExecution"(promotionId INT, variablesXml TEXT, startDate TIMESTAMP, userName VARCHAR)
RETURNS INT
LANGUAGE plpgsql
AS $$
DECLARE
    applicationId INT;
    id INT;
BEGIN
    SELECT b."Application_Id" INTO applicationId
      FROM "BuildPromotions" p JOIN "Builds" b ON b."Build_Id" = p."Build_Id" WHERE p."Promotion_Id" = promotionId;
    IF applicationId IS NULL THEN
        RAISE EXCEPTION 'Promotion % does not exist.', promotionId;
    END IF;
    id := "__Executions_Create"('S', applicationId, 'N', NULL);
    UPDATE "Executions" SET "CreatedBy_User_Name" = userName, "Start_Date" = COALESCE(startDate, "Start_Date") WHERE "Execution_Id" = id;
    INSERT INTO "PipelineStageDeploymentExecutions" ("Execution_Id", "Promotion_Id") VALUES (id, promotionId);
    IF variablesXml IS NOT NULL THEN
        UPDATE "BuildPromotions" SET "Variables_Xml" = variablesXml WHERE "Promotion_Id" = promotionId;
    END IF;
    RETURN id;
END;
$$;

-- A pending run of a script against the build on one server, outside its pipeline.
CREATE OR REPLACE FUNCTION "Builds_CreateBuildExecution"(buildId INT, scriptName VARCHAR, serverId INT, userName VARCHAR)
RETURNS INT
LANGUAGE plpgsql
AS $$
DECLARE
    id INT := "__Executions_Create"('H', (SELECT "Application_Id" FROM "Builds" WHERE "Build_Id" = buildId), 'N', NULL);
BEGIN
    UPDATE "Executions" SET "CreatedBy_User_Name" = userName WHERE "Execution_Id" = id;
    INSERT INTO "BuildExecutions" ("Execution_Id", "Build_Id", "Script_Name", "Server_Id") VALUES (id, buildId, scriptName, serverId);
    RETURN id;
END;
$$;

-- Only an active build can be rejected; its schedules go with it.
CREATE OR REPLACE PROCEDURE "Builds_RejectBuild"(buildId INT, userName VARCHAR, rejectionNotes TEXT)
LANGUAGE sql
AS $$
    UPDATE "Builds" SET "BuildStatus_Name" = 'Rejected', "Rejected_Date" = now() AT TIME ZONE 'UTC',
           "RejectedBy_User_Name" = userName, "Rejection_Notes" = rejectionNotes
     WHERE "Build_Id" = buildId AND "BuildStatus_Name" = 'Active';
    DELETE FROM "BuildPromotionsScheduled" WHERE "Build_Id" = buildId
       AND EXISTS (SELECT 1 FROM "Builds" WHERE "Build_Id" = buildId AND "BuildStatus_Name" = 'Rejected');
$$;
