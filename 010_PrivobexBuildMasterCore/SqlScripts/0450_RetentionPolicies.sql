-- Retention policies and what each would purge. Only releases and builds that are no longer
-- active are purged; a policy's retention size is, for releases and builds, how many of the newest
-- to keep (per application, per release) and, for logs and artifacts, a size in MB that the
-- service checks while it purges, oldest first.

-- Active policies run on the service's timer; inactive ones only when run by hand.
CREATE OR REPLACE FUNCTION "RetentionPolicies_GetRetentionPolicies"(manualOnly BOOLEAN)
RETURNS SETOF "RetentionPolicies_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "RetentionPolicies_Extended"
     WHERE manualOnly IS NULL OR "Active_Indicator" = CASE WHEN manualOnly THEN 'N' ELSE 'Y' END
     ORDER BY "RetentionPolicy_Id";
$$;

CREATE OR REPLACE FUNCTION "RetentionPolicies_GetRetentionPolicy"(retentionPolicyId INT)
RETURNS SETOF "RetentionPolicies_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "RetentionPolicies_Extended" WHERE "RetentionPolicy_Id" = retentionPolicyId;
$$;

CREATE OR REPLACE FUNCTION "__RetentionPolicies_Size"(retentionPolicyId INT)
RETURNS INT
LANGUAGE sql STABLE
AS $$
    SELECT COALESCE((SELECT "Retention_Size" FROM "RetentionPolicies" WHERE "RetentionPolicy_Id" = retentionPolicyId), 0);
$$;

-- Deployed or cancelled releases older than the newest ones kept, oldest first.
CREATE OR REPLACE FUNCTION "RetentionPolicies_GetReleasesToPurge"(retentionPolicyId INT)
RETURNS SETOF "Releases_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT e.* FROM "Releases_Extended" e
      JOIN (SELECT "Release_Id", row_number() OVER (PARTITION BY "Application_Id" ORDER BY "Release_Sequence" DESC) AS n
              FROM "Releases" WHERE "ReleaseStatus_Name" <> 'Active') r ON r."Release_Id" = e."Release_Id"
     WHERE r.n > "__RetentionPolicies_Size"(retentionPolicyId)
     ORDER BY e."Application_Id", e."Release_Sequence";
$$;

-- Deployed or rejected builds older than the newest ones kept, oldest first.
CREATE OR REPLACE FUNCTION "RetentionPolicies_GetBuildsToPurge"(retentionPolicyId INT)
RETURNS SETOF "Builds_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT e.* FROM "Builds_Extended" e
      JOIN (SELECT "Build_Id", row_number() OVER (PARTITION BY "Application_Id", "Release_Id" ORDER BY "Build_Sequence" DESC) AS n
              FROM "Builds" WHERE "BuildStatus_Name" <> 'Active') b ON b."Build_Id" = e."Build_Id"
     WHERE b.n > "__RetentionPolicies_Size"(retentionPolicyId)
     ORDER BY e."Build_Id";
$$;

-- Deployed or rejected builds with logged executions (in the policy's environment, when it names
-- one), oldest first.
CREATE OR REPLACE FUNCTION "RetentionPolicies_GetBuildsWithLogsToPurge"(retentionPolicyId INT)
RETURNS SETOF "Builds_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT e.* FROM "Builds_Extended" e
     WHERE e."BuildStatus_Name" <> 'Active'
       AND EXISTS (SELECT 1 FROM "Executions_Related" x
                    WHERE x."Build_Id" = e."Build_Id"
                      AND EXISTS (SELECT 1 FROM "ExecutionLogEntries" l WHERE l."Execution_Id" = x."Execution_Id")
                      AND x."Environment_Id" IS NOT DISTINCT FROM COALESCE(
                          (SELECT "PurgeIn_Environment_Id" FROM "RetentionPolicies" WHERE "RetentionPolicy_Id" = retentionPolicyId), x."Environment_Id"))
     ORDER BY e."Build_Id";
$$;

-- Artifacts of deployed or rejected builds, oldest first.
CREATE OR REPLACE FUNCTION "RetentionPolicies_GetArtifactsToPurge"(retentionPolicyId INT)
RETURNS SETOF "BuildArtifacts_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT a.* FROM "BuildArtifacts_Extended" a
      JOIN "Builds" b ON b."Build_Id" = a."Build_Id"
     WHERE b."BuildStatus_Name" <> 'Active'
       AND EXISTS (SELECT 1 FROM "RetentionPolicies" WHERE "RetentionPolicy_Id" = retentionPolicyId)
     ORDER BY a."Created_Date", a."Build_Id", a."Artifact_Name";
$$;
