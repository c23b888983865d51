-- Issues of an application, optionally tied to a release; created here or pulled from an
-- issue source.

CREATE OR REPLACE FUNCTION "Issues_GetIssue"(applicationId INT, issueId INT)
RETURNS SETOF "Issues_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Issues_Extended" WHERE "Application_Id" = applicationId AND "Issue_Id" = issueId;
$$;

-- Open issues first, newest first; the release narrows the list.
CREATE OR REPLACE FUNCTION "Issues_GetIssues"(applicationId INT, releaseId INT, releaseNumber VARCHAR)
RETURNS SETOF "Issues_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Issues_Extended"
     WHERE "Application_Id" = applicationId
       AND (releaseId IS NULL OR "Release_Id" = releaseId)
       AND (releaseNumber IS NULL OR "Release_Number" = releaseNumber)
     ORDER BY "Closed_Indicator", "CreatedOn_Date" DESC, "Issue_Id" DESC;
$$;

CREATE OR REPLACE FUNCTION "Issues_GetIssueTypes"()
RETURNS TABLE ("Type_Text" VARCHAR)
LANGUAGE sql STABLE
AS $$
    SELECT DISTINCT i."Type_Text" FROM "Issues" i WHERE i."Type_Text" IS NOT NULL AND i."Type_Text" <> '' ORDER BY 1;
$$;

CREATE OR REPLACE PROCEDURE "Issues_CreateIssue"(applicationId INT, releaseId INT, typeText VARCHAR, titleText TEXT, descriptionText TEXT, closed VARCHAR)
LANGUAGE sql
AS $$
    INSERT INTO "Issues" ("Application_Id", "Release_Id", "Type_Text", "Title_Text", "Description_Text", "Closed_Indicator", "ClosedOn_Date", "CreatedOn_Date")
    VALUES (applicationId, releaseId, NULLIF(typeText, ''), titleText, NULLIF(descriptionText, ''), COALESCE(closed, 'N'),
            CASE WHEN closed = 'Y' THEN (now() AT TIME ZONE 'UTC') END, (now() AT TIME ZONE 'UTC'));
$$;

-- Closing stamps the date; reopening clears it.
CREATE OR REPLACE PROCEDURE "Issues_UpdateIssue"(applicationId INT, issueId INT, releaseId INT, typeText VARCHAR, titleText TEXT, descriptionText TEXT, closed VARCHAR)
LANGUAGE sql
AS $$
    UPDATE "Issues"
       SET "Release_Id" = releaseId,
           "Type_Text" = NULLIF(typeText, ''),
           "Title_Text" = titleText,
           "Description_Text" = NULLIF(descriptionText, ''),
           "ClosedOn_Date" = CASE WHEN COALESCE(closed, "Closed_Indicator") = 'N' THEN NULL
                                  WHEN "Closed_Indicator" = 'Y' THEN "ClosedOn_Date"
                                  ELSE (now() AT TIME ZONE 'UTC') END,
           "Closed_Indicator" = COALESCE(closed, "Closed_Indicator")
     WHERE "Application_Id" = applicationId AND "Issue_Id" = issueId;
$$;

CREATE OR REPLACE PROCEDURE "Issues_CloseIssue"(applicationId INT, issueId INT)
LANGUAGE sql
AS $$
    UPDATE "Issues" SET "Closed_Indicator" = 'Y', "ClosedOn_Date" = (now() AT TIME ZONE 'UTC')
     WHERE "Application_Id" = applicationId AND "Issue_Id" = issueId AND "Closed_Indicator" = 'N';
$$;

CREATE OR REPLACE PROCEDURE "Issues_ReopenIssue"(applicationId INT, issueId INT)
LANGUAGE sql
AS $$
    UPDATE "Issues" SET "Closed_Indicator" = 'N', "ClosedOn_Date" = NULL
     WHERE "Application_Id" = applicationId AND "Issue_Id" = issueId;
$$;

CREATE OR REPLACE PROCEDURE "Issues_DeleteIssue"(applicationId INT, issueId INT)
LANGUAGE sql
AS $$
    DELETE FROM "Issues" WHERE "Application_Id" = applicationId AND "Issue_Id" = issueId;
$$;

-- An issue pulled from an issue tracker: updates the release's issue with that tracker id, or adds it.
CREATE OR REPLACE PROCEDURE "Issues_SyncIssueTrackerIssue"(applicationId INT, releaseId INT, issueIdText VARCHAR, titleText TEXT, statusText VARCHAR, issueUrlText TEXT)
LANGUAGE plpgsql
AS $$
BEGIN
    UPDATE "Issues"
       SET "Title_Text" = titleText,
           "IssueTracker_IssueStatus_Text" = statusText,
           "IssueTracker_IssueUrl_Text" = issueUrlText,
           "IssueTracker_LastSync_Date" = (now() AT TIME ZONE 'UTC')
     WHERE "Application_Id" = applicationId AND "Release_Id" IS NOT DISTINCT FROM releaseId
       AND "BuildMasterIssue_Indicator" = 'N' AND "IssueTracker_IssueId_Text" = issueIdText;
    IF NOT FOUND THEN
        INSERT INTO "Issues" ("Application_Id", "Release_Id", "Title_Text", "CreatedOn_Date", "BuildMasterIssue_Indicator",
                              "IssueTracker_IssueId_Text", "IssueTracker_IssueStatus_Text", "IssueTracker_IssueUrl_Text", "IssueTracker_LastSync_Date")
        VALUES (applicationId, releaseId, titleText, (now() AT TIME ZONE 'UTC'), 'N', issueIdText, statusText, issueUrlText, (now() AT TIME ZONE 'UTC'));
    END IF;
END;
$$;
