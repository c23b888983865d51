-- Pipelines live in rafts; the database knows them only by the names that releases and builds carry.

-- Each application's pipelines that one of its releases or builds uses.
CREATE OR REPLACE FUNCTION "Pipelines_GetPipelinesUsedByApplications"()
RETURNS TABLE ("Application_Id" INT, "Pipeline_Name" VARCHAR)
LANGUAGE sql STABLE
AS $$
    SELECT r."Application_Id", r."Pipeline_Name" FROM "Releases" r WHERE r."Pipeline_Name" IS NOT NULL
    UNION
    SELECT b."Application_Id", b."Pipeline_Name" FROM "Builds" b WHERE b."Pipeline_Name" IS NOT NULL
    ORDER BY 1, 2;
$$;

-- Renames the pipeline in the application's releases (every application's for a pipeline of no
-- application): the active ones, the others, or both, and in those releases' builds.
CREATE OR REPLACE PROCEDURE "Pipelines_RenamePipeline"(pipelineName VARCHAR, newName VARCHAR, applicationId INT, updateActiveReleases BOOLEAN, updateInactiveReleases BOOLEAN)
LANGUAGE sql
AS $$
    WITH renamed AS (
        UPDATE "Releases" r SET "Pipeline_Name" = newName
         WHERE r."Pipeline_Name" = pipelineName
           AND (applicationId IS NULL OR r."Application_Id" = applicationId)
           AND ((updateActiveReleases AND r."ReleaseStatus_Name" = 'Active') OR (updateInactiveReleases AND r."ReleaseStatus_Name" <> 'Active'))
        RETURNING r."Release_Id"
    )
    UPDATE "Builds" b SET "Pipeline_Name" = newName
     WHERE b."Pipeline_Name" = pipelineName
       AND b."Release_Id" IN (SELECT "Release_Id" FROM renamed);
$$;
