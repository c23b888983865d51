-- A release given no name is named by its number (the pages show the name wherever the number would be,
-- and compare the two to tell a named release).
CREATE OR REPLACE PROCEDURE "Releases_CreateOrUpdateRelease"(applicationId INT, releaseNumber VARCHAR, pipelineName VARCHAR, releaseName VARCHAR)
LANGUAGE sql
AS $$
    INSERT INTO "Releases" ("Application_Id", "Release_Number", "Release_Name", "Release_Sequence", "Pipeline_Name", "CreatedOn_Date")
    VALUES (applicationId, releaseNumber, COALESCE(releaseName, releaseNumber),
            (SELECT COALESCE(MAX("Release_Sequence"), 0) + 1 FROM "Releases" WHERE "Application_Id" = applicationId),
            pipelineName, (now() AT TIME ZONE 'UTC'))
    ON CONFLICT ("Application_Id", "Release_Number") DO UPDATE
       SET "Pipeline_Name" = EXCLUDED."Pipeline_Name",
           "Release_Name" = EXCLUDED."Release_Name";
$$;
