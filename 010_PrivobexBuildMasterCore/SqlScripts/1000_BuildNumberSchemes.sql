-- A new build without a number is numbered by its application's build number scheme: Sequential counts
-- within the build's release, Unique within the whole application (its sequence too), DateTimeBased
-- takes the time of creation (UTC, yyyyMMddHHmmss).
CREATE OR REPLACE FUNCTION "Builds_CreateBuild"(applicationId INT, releaseNumber VARCHAR, buildNumber VARCHAR, pipelineName VARCHAR, userName VARCHAR)
RETURNS INT
LANGUAGE plpgsql
AS $$
DECLARE
    releaseId INT;
    scheme VARCHAR;
    seq INT;
    id INT;
BEGIN
    IF releaseNumber IS NOT NULL THEN
        SELECT "Release_Id" INTO releaseId FROM "Releases" WHERE "Application_Id" = applicationId AND "Release_Number" = releaseNumber;
        IF releaseId IS NULL THEN
            RAISE EXCEPTION 'Release % of application % does not exist.', releaseNumber, applicationId;
        END IF;
    END IF;
    SELECT "BuildNumber_Scheme_Name" INTO scheme FROM "Applications" WHERE "Application_Id" = applicationId;
    SELECT COALESCE(MAX("Build_Sequence"), 0) + 1 INTO seq
      FROM "Builds" WHERE "Application_Id" = applicationId AND (scheme = 'Unique' OR "Release_Id" IS NOT DISTINCT FROM releaseId);
    IF buildNumber IS NULL AND scheme = 'DateTimeBased' THEN
        buildNumber := to_char(now() AT TIME ZONE 'UTC', 'YYYYMMDDHH24MISS');
    END IF;
    INSERT INTO "Builds" ("Application_Id", "Release_Id", "Build_Number", "Build_Sequence", "Pipeline_Name", "CreatedOn_Date", "CreatedBy_User_Name")
    VALUES (applicationId, releaseId, COALESCE(buildNumber, seq::text), seq, pipelineName, now() AT TIME ZONE 'UTC', userName)
    RETURNING "Build_Id" INTO id;
    RETURN id;
END;
$$;
