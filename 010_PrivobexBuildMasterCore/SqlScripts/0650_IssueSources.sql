-- Issue sources: issue trackers that issues are pulled from, for an application, a group or all.

CREATE OR REPLACE FUNCTION "IssueSources_GetIssueSource"(issueSourceId INT)
RETURNS SETOF "IssueSources_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "IssueSources_Extended" WHERE "IssueSource_Id" = issueSourceId;
$$;

-- Every source, or those that apply to an application: its own, its group's and the global ones.
CREATE OR REPLACE FUNCTION "IssueSources_GetIssueSources"(applicationId INT)
RETURNS SETOF "IssueSources_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT s.* FROM "IssueSources_Extended" s
     WHERE applicationId IS NULL
        OR s."Application_Id" = applicationId
        OR (s."Application_Id" IS NULL AND (s."ApplicationGroup_Id" IS NULL
            OR s."ApplicationGroup_Id" = (SELECT a."ApplicationGroup_Id" FROM "Applications" a WHERE a."Application_Id" = applicationId)))
     ORDER BY s."IssueSource_Name", s."IssueSource_Id";
$$;

CREATE OR REPLACE PROCEDURE "IssueSources_CreateOrUpdateIssueSource"(issueSourceName VARCHAR, applicationId INT, applicationGroupId INT, configuration TEXT, issueSourceId INT)
LANGUAGE plpgsql
AS $$
BEGIN
    IF issueSourceId IS NULL THEN
        INSERT INTO "IssueSources" ("IssueSource_Name", "Application_Id", "ApplicationGroup_Id", "IssueSource_Configuration")
        VALUES (issueSourceName, applicationId, applicationGroupId, configuration);
    ELSE
        UPDATE "IssueSources"
           SET "IssueSource_Name" = issueSourceName, "Application_Id" = applicationId,
               "ApplicationGroup_Id" = applicationGroupId, "IssueSource_Configuration" = configuration
         WHERE "IssueSource_Id" = issueSourceId;
    END IF;
END;
$$;

-- The issues pulled from it go with it.
CREATE OR REPLACE PROCEDURE "IssueSources_DeleteIssueSource"(issueSourceId INT)
LANGUAGE sql
AS $$
    DELETE FROM "IssueSources" WHERE "IssueSource_Id" = issueSourceId;
$$;
