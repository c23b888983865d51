-- Artifacts of builds. A null filter (or an empty string) means "any"; a null count means no limit.

CREATE OR REPLACE FUNCTION "Artifacts_GetArtifacts"(applicationId INT, releaseNumber TEXT, buildNumber TEXT, rowsCount INT)
RETURNS SETOF "BuildArtifacts_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "BuildArtifacts_Extended"
     WHERE (applicationId IS NULL OR "Application_Id" = applicationId)
       AND (NULLIF(releaseNumber, '') IS NULL OR "Release_Number" = releaseNumber)
       AND (NULLIF(buildNumber, '') IS NULL OR "Build_Number" = buildNumber)
     ORDER BY "Created_Date" DESC, "Build_Id" DESC, "Artifact_Name"
     LIMIT rowsCount;
$$;

CREATE OR REPLACE FUNCTION "Artifacts_GetArtifactByBuildId"(buildId INT, artifactName TEXT)
RETURNS SETOF "BuildArtifacts_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "BuildArtifacts_Extended" WHERE "Build_Id" = buildId AND "Artifact_Name" = artifactName;
$$;

CREATE OR REPLACE PROCEDURE "Artifacts_CreateOrUpdateArtifact"(buildId INT, artifactName TEXT, artifactPath TEXT, executionId INT)
LANGUAGE sql
AS $$
    INSERT INTO "BuildArtifacts" ("Build_Id", "Artifact_Name", "Artifact_Path", "AddedToBuildIn_Execution_Id", "Created_Date")
    VALUES (buildId, artifactName, artifactPath, executionId, (now() AT TIME ZONE 'UTC'))
    ON CONFLICT ("Build_Id", "Artifact_Name") DO UPDATE
       SET "Artifact_Path" = EXCLUDED."Artifact_Path",
           "AddedToBuildIn_Execution_Id" = EXCLUDED."AddedToBuildIn_Execution_Id",
           "Created_Date" = EXCLUDED."Created_Date";
$$;

CREATE OR REPLACE PROCEDURE "Artifacts_DeleteArtifact"(buildId INT, artifactName TEXT)
LANGUAGE sql
AS $$
    DELETE FROM "BuildArtifacts" WHERE "Build_Id" = buildId AND "Artifact_Name" = artifactName;
$$;
