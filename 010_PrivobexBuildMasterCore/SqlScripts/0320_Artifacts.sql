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
