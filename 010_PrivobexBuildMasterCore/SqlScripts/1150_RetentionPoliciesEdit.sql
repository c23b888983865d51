-- Creates a retention policy (retentionPolicyId null) or changes one; returns its id. A change sets the
-- modified date, from which the service waits before it runs the policy.
CREATE OR REPLACE FUNCTION "RetentionPolicies_CreateOrUpdateRetentionPolicy"(retentionPolicyId INT, retentionPolicyName VARCHAR, purgeTypeCode CHAR, purgeInEnvironmentId INT, retentionSize INT, purgeOrphanedArtifacts VARCHAR, purgeWindowStartMinutes INT, purgeWindowDurationMinutes INT, active VARCHAR)
RETURNS INT
LANGUAGE plpgsql
AS $$
DECLARE
    id INT := retentionPolicyId;
BEGIN
    IF id IS NULL THEN
        INSERT INTO "RetentionPolicies" ("RetentionPolicy_Name", "PurgeType_Code", "PurgeIn_Environment_Id", "Retention_Size", "PurgeOrphanedArtifacts_Indicator",
                                         "PurgeWindow_Start_Minutes", "PurgeWindow_Duration_Minutes", "Active_Indicator", "CreatedOn_Date")
        VALUES (retentionPolicyName, purgeTypeCode, purgeInEnvironmentId, retentionSize, purgeOrphanedArtifacts,
                purgeWindowStartMinutes, purgeWindowDurationMinutes, active, now() AT TIME ZONE 'UTC')
        RETURNING "RetentionPolicy_Id" INTO id;
    ELSE
        UPDATE "RetentionPolicies"
           SET "RetentionPolicy_Name" = retentionPolicyName, "PurgeType_Code" = purgeTypeCode, "PurgeIn_Environment_Id" = purgeInEnvironmentId,
               "Retention_Size" = retentionSize, "PurgeOrphanedArtifacts_Indicator" = purgeOrphanedArtifacts,
               "PurgeWindow_Start_Minutes" = purgeWindowStartMinutes, "PurgeWindow_Duration_Minutes" = purgeWindowDurationMinutes,
               "Active_Indicator" = active, "ModifiedOn_Date" = now() AT TIME ZONE 'UTC'
         WHERE "RetentionPolicy_Id" = id;
        IF NOT FOUND THEN
            RAISE EXCEPTION 'Retention policy % does not exist.', id;
        END IF;
    END IF;
    RETURN id;
END;
$$;

-- Deletes a retention policy with its executions' records of it.
CREATE OR REPLACE PROCEDURE "RetentionPolicies_DeleteRetentionPolicy"(retentionPolicyId INT)
LANGUAGE sql
AS $$
    DELETE FROM "RetentionPolicies" WHERE "RetentionPolicy_Id" = retentionPolicyId;
$$;
