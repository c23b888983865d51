-- The branches last seen in a remote Git repository (a secure resource).

ALTER TABLE "RemoteRepositoryBranches" ADD COLUMN IF NOT EXISTS "OpenPullRequest_Indicator" "YNINDICATOR" NOT NULL DEFAULT 'N';

-- Two result sets: the repository (none if never read), and its branches.
CREATE OR REPLACE FUNCTION "RemoteRepositories_GetRemoteRepository"(secureResourceId INT)
RETURNS SETOF REFCURSOR
LANGUAGE plpgsql
AS $$
DECLARE
    repositories REFCURSOR;
    branches REFCURSOR;
BEGIN
    OPEN repositories FOR SELECT * FROM "RemoteRepositories" WHERE "SecureResource_Id" = secureResourceId;
    RETURN NEXT repositories;
    OPEN branches FOR SELECT * FROM "RemoteRepositoryBranches" WHERE "SecureResource_Id" = secureResourceId ORDER BY "GitBranch_Name";
    RETURN NEXT branches;
END;
$$;

-- branches: a JSON array of {GitBranch_Name, GitCommit_Hash (base64), OpenPullRequest_Indicator};
-- they replace the stored ones, and the repository's date is now.
CREATE OR REPLACE PROCEDURE "RemoteRepositories_UpdateRemoteRepository"(secureResourceId INT, branches TEXT)
LANGUAGE sql
AS $$
    INSERT INTO "RemoteRepositories" ("SecureResource_Id", "LastUpdated_Date") VALUES (secureResourceId, (now() AT TIME ZONE 'UTC'))
    ON CONFLICT ("SecureResource_Id") DO UPDATE SET "LastUpdated_Date" = EXCLUDED."LastUpdated_Date";
    DELETE FROM "RemoteRepositoryBranches" WHERE "SecureResource_Id" = secureResourceId;
    INSERT INTO "RemoteRepositoryBranches" ("SecureResource_Id", "GitBranch_Name", "GitCommit_Hash", "OpenPullRequest_Indicator")
    SELECT DISTINCT ON (x."GitBranch_Name") secureResourceId, x."GitBranch_Name", decode(x."GitCommit_Hash", 'base64'), COALESCE(x."OpenPullRequest_Indicator", 'N')
      FROM json_to_recordset(COALESCE(branches, '[]')::json) AS x("GitBranch_Name" VARCHAR, "GitCommit_Hash" TEXT, "OpenPullRequest_Indicator" VARCHAR)
     WHERE x."GitBranch_Name" IS NOT NULL;
$$;
