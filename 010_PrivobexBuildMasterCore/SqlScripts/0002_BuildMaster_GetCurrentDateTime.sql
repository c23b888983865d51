-- The database server's clock, which the service compares with its own at start-up.
CREATE OR REPLACE FUNCTION "BuildMaster_GetCurrentDateTime"()
RETURNS TIMESTAMPTZ
LANGUAGE sql STABLE
AS $$
    SELECT now();
$$;
