-- Global locks that executions take by name (any case), in turn: each entry is one execution's
-- place in the queue for the name, and the lowest place holds the lock. The table gets the
-- execution that took each place, and a key over the name and the place.

ALTER TABLE "ExclusiveLocks" ADD COLUMN IF NOT EXISTS "Execution_Id" INT NULL REFERENCES "Executions" ("Execution_Id") ON DELETE CASCADE;
ALTER TABLE "ExclusiveLocks" DROP CONSTRAINT IF EXISTS "ExclusiveLocks_pkey";
ALTER TABLE "ExclusiveLocks" ADD PRIMARY KEY ("Lock_Name", "Owner_Sequence");

-- Queues the execution for the lock and returns its place: 1 when no one else holds or awaits it,
-- so the lock is held at once. Places left by completed executions are cleared first.
CREATE OR REPLACE FUNCTION "ExclusiveLocks_EnterLock"(lockName VARCHAR, executionId INT)
RETURNS INT
LANGUAGE plpgsql
AS $$
DECLARE
    seq INT;
BEGIN
    PERFORM pg_advisory_xact_lock(hashtext('ExclusiveLocks:' || lower(lockName)));
    DELETE FROM "ExclusiveLocks" l USING "Executions" x
     WHERE l."Lock_Name" = lower(lockName) AND x."Execution_Id" = l."Execution_Id" AND x."ExecutionRunState_Code" = 'C';
    SELECT COALESCE(MAX("Owner_Sequence"), 0) + 1 INTO seq FROM "ExclusiveLocks" WHERE "Lock_Name" = lower(lockName);
    INSERT INTO "ExclusiveLocks" ("Lock_Name", "Owner_Sequence", "Acquired_Date", "Execution_Id")
    VALUES (lower(lockName), seq, now() AT TIME ZONE 'UTC', executionId);
    RETURN seq;
END;
$$;

-- True once no earlier place remains; places of executions that have completed no longer count.
CREATE OR REPLACE FUNCTION "ExclusiveLocks_TryAcquireLock"(lockName VARCHAR, ownerSequence INT)
RETURNS BOOLEAN
LANGUAGE sql
AS $$
    SELECT NOT EXISTS (
        SELECT 1 FROM "ExclusiveLocks" l
          LEFT JOIN "Executions" x ON x."Execution_Id" = l."Execution_Id"
         WHERE l."Lock_Name" = lower(lockName) AND l."Owner_Sequence" < ownerSequence
           AND (l."Execution_Id" IS NULL OR x."ExecutionRunState_Code" <> 'C'));
$$;

CREATE OR REPLACE PROCEDURE "ExclusiveLocks_ReleaseLock"(lockName VARCHAR, ownerSequence INT)
LANGUAGE sql
AS $$
    DELETE FROM "ExclusiveLocks" WHERE "Lock_Name" = lower(lockName) AND "Owner_Sequence" = ownerSequence;
$$;
