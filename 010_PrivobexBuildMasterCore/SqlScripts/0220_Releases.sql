-- Releases, their target dates, notes, deployables and configuration file versions. Lists show
-- the latest release (highest sequence) first; an empty filter text filters nothing.

CREATE OR REPLACE FUNCTION "Releases_GetReleases"(applicationId INT, releaseStatus VARCHAR, pipelineName VARCHAR, deployableName VARCHAR, maxCount INT)
RETURNS SETOF "Releases_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Releases_Extended" r
     WHERE (applicationId IS NULL OR r."Application_Id" = applicationId)
       AND (NULLIF(releaseStatus, '') IS NULL OR r."ReleaseStatus_Name" = releaseStatus)
       AND (NULLIF(pipelineName, '') IS NULL OR r."Pipeline_Name" = pipelineName)
       AND (NULLIF(deployableName, '') IS NULL OR EXISTS (
                SELECT 1 FROM "ReleaseDeployables" rd JOIN "Deployables" d ON d."Deployable_Id" = rd."Deployable_Id"
                 WHERE rd."Release_Id" = r."Release_Id" AND d."Deployable_Name" = deployableName))
     ORDER BY r."Release_Sequence" DESC, r."Release_Id" DESC
     LIMIT maxCount;
$$;

-- Filtered by environment: the releases with a pipeline stage execution in that environment.
CREATE OR REPLACE FUNCTION "Releases_GetReleasesSlim"(applicationId INT, releaseStatus VARCHAR, maxCount INT, environmentId INT)
RETURNS SETOF "Releases_Slim"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Releases_Slim" r
     WHERE (applicationId IS NULL OR r."Application_Id" = applicationId)
       AND (NULLIF(releaseStatus, '') IS NULL OR r."ReleaseStatus_Name" = releaseStatus)
       AND (environmentId IS NULL OR EXISTS (
                SELECT 1 FROM "Executions" x
                  JOIN "PipelineStageTargetExecutions" t ON t."Execution_Id" = x."Execution_Id"
                  JOIN "BuildPromotions" p ON p."Promotion_Id" = t."Promotion_Id"
                  JOIN "Builds" b ON b."Build_Id" = p."Build_Id"
                 WHERE b."Release_Id" = r."Release_Id" AND x."Environment_Id" = environmentId))
     ORDER BY r."Release_Sequence" DESC, r."Release_Id" DESC
     LIMIT maxCount;
$$;

CREATE OR REPLACE FUNCTION "Releases_GetReleaseSlim"(applicationId INT, releaseNumber VARCHAR)
RETURNS SETOF "Releases_Slim"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Releases_Slim" WHERE "Application_Id" = applicationId AND "Release_Number" = releaseNumber;
$$;

CREATE OR REPLACE FUNCTION "Releases_GetReleaseSlimById"(releaseId INT)
RETURNS SETOF "Releases_Slim"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Releases_Slim" WHERE "Release_Id" = releaseId;
$$;

CREATE OR REPLACE FUNCTION "Releases_GetReleaseById"(releaseId INT)
RETURNS SETOF "Releases_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Releases_Extended" WHERE "Release_Id" = releaseId;
$$;

-- Two result sets: the release, and its configuration file versions.
CREATE OR REPLACE FUNCTION "Releases_GetRelease"(applicationId INT, releaseNumber VARCHAR)
RETURNS SETOF REFCURSOR
LANGUAGE plpgsql
AS $$
DECLARE
    releases REFCURSOR;
    files REFCURSOR;
BEGIN
    OPEN releases FOR SELECT * FROM "Releases_Extended" WHERE "Application_Id" = applicationId AND "Release_Number" = releaseNumber;
    RETURN NEXT releases;
    OPEN files FOR
        SELECT f.* FROM "ReleaseConfigurationFiles" f
          JOIN "Releases" r ON r."Release_Id" = f."Release_Id"
         WHERE r."Application_Id" = applicationId AND r."Release_Number" = releaseNumber
         ORDER BY f."ConfigurationFile_Id";
    RETURN NEXT files;
END;
$$;

-- All releases' deployables of the application, or one release's.
CREATE OR REPLACE FUNCTION "Releases_GetReleaseDeployables"(applicationId INT, releaseId INT)
RETURNS SETOF "ReleaseDeployables_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "ReleaseDeployables_Extended"
     WHERE "Application_Id" = applicationId
       AND (releaseId IS NULL OR "Release_Id" = releaseId)
     ORDER BY "Release_Id", "Deployable_Name";
$$;

-- A new release gets the next sequence number of its application and the Active status; an
-- existing one (same application and number) gets the pipeline and name given.
CREATE OR REPLACE PROCEDURE "Releases_CreateOrUpdateRelease"(applicationId INT, releaseNumber VARCHAR, pipelineName VARCHAR, releaseName VARCHAR)
LANGUAGE sql
AS $$
    INSERT INTO "Releases" ("Application_Id", "Release_Number", "Release_Name", "Release_Sequence", "Pipeline_Name", "CreatedOn_Date")
    VALUES (applicationId, releaseNumber, releaseName,
            (SELECT COALESCE(MAX("Release_Sequence"), 0) + 1 FROM "Releases" WHERE "Application_Id" = applicationId),
            pipelineName, (now() AT TIME ZONE 'UTC'))
    ON CONFLICT ("Application_Id", "Release_Number") DO UPDATE
       SET "Pipeline_Name" = EXCLUDED."Pipeline_Name",
           "Release_Name" = EXCLUDED."Release_Name";
$$;

CREATE OR REPLACE PROCEDURE "Releases_CancelRelease"(applicationId INT, releaseNumber VARCHAR, reason TEXT)
LANGUAGE sql
AS $$
    UPDATE "Releases"
       SET "ReleaseStatus_Name" = 'Cancelled',
           "CancelledOn_Date" = (now() AT TIME ZONE 'UTC'),
           "CancelledReason_Text" = reason
     WHERE "Application_Id" = applicationId AND "Release_Number" = releaseNumber;
$$;

CREATE OR REPLACE PROCEDURE "Releases_UnCancelRelease"(applicationId INT, releaseNumber VARCHAR)
LANGUAGE sql
AS $$
    UPDATE "Releases"
       SET "ReleaseStatus_Name" = 'Active',
           "CancelledOn_Date" = NULL,
           "CancelledBy_User_Name" = NULL,
           "CancelledReason_Text" = NULL
     WHERE "Application_Id" = applicationId AND "Release_Number" = releaseNumber AND "ReleaseStatus_Name" = 'Cancelled';
$$;

-- The release and what hangs off it: builds, promotions, executions, notes, variables, dates.
CREATE OR REPLACE PROCEDURE "Releases_PurgeReleaseData"(applicationId INT, releaseNumber VARCHAR)
LANGUAGE sql
AS $$
    DELETE FROM "Releases" WHERE "Application_Id" = applicationId AND "Release_Number" = releaseNumber;
$$;

-- Moves the release to the sequence given; the releases between its old and new place shift by one.
CREATE OR REPLACE PROCEDURE "Releases_ResequenceRelease"(applicationId INT, releaseNumber VARCHAR, newSequence INT)
LANGUAGE plpgsql
AS $$
DECLARE
    oldSequence INT;
BEGIN
    SELECT "Release_Sequence" INTO oldSequence FROM "Releases" WHERE "Application_Id" = applicationId AND "Release_Number" = releaseNumber;
    IF oldSequence IS NULL OR newSequence IS NULL OR oldSequence = newSequence THEN
        RETURN;
    END IF;
    UPDATE "Releases"
       SET "Release_Sequence" = "Release_Sequence" + CASE WHEN newSequence < oldSequence THEN 1 ELSE -1 END
     WHERE "Application_Id" = applicationId
       AND "Release_Sequence" BETWEEN LEAST(oldSequence, newSequence) AND GREATEST(oldSequence, newSequence)
       AND "Release_Number" <> releaseNumber;
    UPDATE "Releases" SET "Release_Sequence" = newSequence WHERE "Application_Id" = applicationId AND "Release_Number" = releaseNumber;
END;
$$;

CREATE OR REPLACE PROCEDURE "Releases_SetGitInfo"(releaseId INT, repositoryName VARCHAR, branchName VARCHAR)
LANGUAGE sql
AS $$
    UPDATE "Releases" SET "GitRepository_Name" = repositoryName, "GitBranch_Name" = branchName WHERE "Release_Id" = releaseId;
$$;

CREATE OR REPLACE PROCEDURE "Releases_SetCIInfo"(releaseId INT, projectName VARCHAR, scopeName VARCHAR)
LANGUAGE sql
AS $$
    UPDATE "Releases" SET "CIProject_Name" = projectName, "CIScope_Name" = scopeName WHERE "Release_Id" = releaseId;
$$;

-- The release's version of a configuration file; a null version removes it from the release.
CREATE OR REPLACE PROCEDURE "Releases_SetConfigurationFileVersion"(applicationId INT, releaseNumber VARCHAR, configurationFileId INT, versionNumber INT)
LANGUAGE plpgsql
AS $$
DECLARE
    releaseId INT;
BEGIN
    SELECT "Release_Id" INTO releaseId FROM "Releases" WHERE "Application_Id" = applicationId AND "Release_Number" = releaseNumber;
    IF versionNumber IS NULL THEN
        DELETE FROM "ReleaseConfigurationFiles" WHERE "Release_Id" = releaseId AND "ConfigurationFile_Id" = configurationFileId;
    ELSE
        INSERT INTO "ReleaseConfigurationFiles" ("Release_Id", "ConfigurationFile_Id", "Version_Number")
        VALUES (releaseId, configurationFileId, versionNumber)
        ON CONFLICT ("Release_Id", "ConfigurationFile_Id") DO UPDATE SET "Version_Number" = EXCLUDED."Version_Number";
    END IF;
END;
$$;

-- Target dates

CREATE OR REPLACE FUNCTION "Releases_GetReleaseTargetDates"(releaseId INT)
RETURNS SETOF "ReleaseTargetDates"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "ReleaseTargetDates" WHERE "Release_Id" = releaseId ORDER BY "Start_Date", "ReleaseTargetDate_Id";
$$;

-- By id; without an id, the release's date of that name, or a new one.
CREATE OR REPLACE PROCEDURE "Releases_CreateOrUpdateReleaseTargetDate"(releaseId INT, targetName VARCHAR, startDate TIMESTAMP, endDate TIMESTAMP, releaseTargetDateId INT)
LANGUAGE plpgsql
AS $$
DECLARE
    id INT := releaseTargetDateId;
BEGIN
    IF id IS NULL THEN
        SELECT "ReleaseTargetDate_Id" INTO id FROM "ReleaseTargetDates" WHERE "Release_Id" = releaseId AND "Target_Name" = targetName
         ORDER BY "ReleaseTargetDate_Id" LIMIT 1;
    END IF;
    IF id IS NULL THEN
        INSERT INTO "ReleaseTargetDates" ("Release_Id", "Target_Name", "Start_Date", "End_Date")
        VALUES (releaseId, targetName, startDate, COALESCE(endDate, startDate));
    ELSE
        UPDATE "ReleaseTargetDates"
           SET "Target_Name" = targetName, "Start_Date" = startDate, "End_Date" = COALESCE(endDate, startDate)
         WHERE "ReleaseTargetDate_Id" = id;
    END IF;
END;
$$;

CREATE OR REPLACE PROCEDURE "Releases_DeleteReleaseTargetDate"(releaseTargetDateId INT)
LANGUAGE sql
AS $$
    DELETE FROM "ReleaseTargetDates" WHERE "ReleaseTargetDate_Id" = releaseTargetDateId;
$$;

-- Notes

CREATE OR REPLACE FUNCTION "Releases_GetReleaseNote"(releaseId INT, sequenceNumber INT)
RETURNS SETOF "ReleaseNotes_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "ReleaseNotes_Extended" WHERE "Release_Id" = releaseId AND "ReleaseNote_Sequence" = sequenceNumber;
$$;

-- Without a sequence number, a new note after the release's last one.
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
        UPDATE "ReleaseNotes" SET "Notes_Text" = notesText, "Build_Id" = buildId
         WHERE "Release_Id" = releaseId AND "ReleaseNote_Sequence" = sequenceNumber;
    END IF;
END;
$$;

CREATE OR REPLACE PROCEDURE "Releases_DeleteReleaseNote"(releaseId INT, sequenceNumber INT)
LANGUAGE sql
AS $$
    DELETE FROM "ReleaseNotes" WHERE "Release_Id" = releaseId AND "ReleaseNote_Sequence" = sequenceNumber;
$$;
