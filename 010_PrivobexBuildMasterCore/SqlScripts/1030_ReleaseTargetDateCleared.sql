-- By id; without an id, the release's date of that name, or a new one. A date given no start (a date prompt
-- left empty on the release's edit page: "Do not specify a ... date") is not specified: the release's date is removed.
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
    IF startDate IS NULL THEN
        DELETE FROM "ReleaseTargetDates" WHERE "ReleaseTargetDate_Id" = id;
    ELSIF id IS NULL THEN
        INSERT INTO "ReleaseTargetDates" ("Release_Id", "Target_Name", "Start_Date", "End_Date")
        VALUES (releaseId, targetName, startDate, COALESCE(endDate, startDate));
    ELSE
        UPDATE "ReleaseTargetDates"
           SET "Target_Name" = targetName, "Start_Date" = startDate, "End_Date" = COALESCE(endDate, startDate)
         WHERE "ReleaseTargetDate_Id" = id;
    END IF;
END;
$$;
