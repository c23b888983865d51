-- Messages between cluster nodes.

-- Deletes the messages received before the date given; returns how many.
CREATE OR REPLACE FUNCTION "NodeMessages_PurgeMessages"(olderThanDate TIMESTAMP)
RETURNS INT
LANGUAGE sql
AS $$
    WITH deleted AS (DELETE FROM "NodeMessages" WHERE "Received_Date" < olderThanDate RETURNING 1)
    SELECT count(*)::INT FROM deleted;
$$;
