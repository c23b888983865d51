-- A date-based build number that the application already has (a second build in the same second: two Git monitors on
-- one push, or a monitor and a user) takes the next second that it does not have yet, instead of breaking
-- IX__Builds__Number; builds of one application wait for each other while they pick one.
CREATE OR REPLACE FUNCTION "Builds_CreateBuild"(applicationId INT, releaseNumber VARCHAR, buildNumber VARCHAR, pipelineName VARCHAR, userName VARCHAR)
RETURNS INT
LANGUAGE plpgsql
AS $$
DECLARE
    releaseId INT;
    scheme VARCHAR;
    seq INT;
    id INT;
    created TIMESTAMP;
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
        PERFORM pg_advisory_xact_lock(hashtext('Builds:DateTimeBased:' || applicationId));
        created := now() AT TIME ZONE 'UTC';
        WHILE EXISTS (SELECT 1 FROM "Builds" WHERE "Application_Id" = applicationId AND "Build_Number" = to_char(created, 'YYYYMMDDHH24MISS')) LOOP
            created := created + interval '1 second';
        END LOOP;
        buildNumber := to_char(created, 'YYYYMMDDHH24MISS');
    END IF;
    INSERT INTO "Builds" ("Application_Id", "Release_Id", "Build_Number", "Build_Sequence", "Pipeline_Name", "CreatedOn_Date", "CreatedBy_User_Name")
    VALUES (applicationId, releaseId, COALESCE(buildNumber, seq::text), seq, pipelineName, now() AT TIME ZONE 'UTC', userName)
    RETURNING "Build_Id" INTO id;
    RETURN id;
END;
$$;
