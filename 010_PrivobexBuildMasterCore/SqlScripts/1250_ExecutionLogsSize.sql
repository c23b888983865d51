-- The size in bytes of the execution logs there are now (their entries and scopes), for the size limit of an
-- execution-log retention policy: it falls as a purge deletes them (the tables' files keep their size until a VACUUM FULL).
CREATE OR REPLACE FUNCTION "ExecutionLogs_GetSize"()
RETURNS BIGINT
LANGUAGE sql
AS $$
    SELECT (SELECT COALESCE(SUM(pg_column_size(e.*)), 0) FROM "ExecutionLogEntries" e)
         + (SELECT COALESCE(SUM(pg_column_size(s.*)), 0) FROM "ExecutionLogScopes" s);
$$;
