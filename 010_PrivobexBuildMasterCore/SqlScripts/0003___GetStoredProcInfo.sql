-- Lists the routines of the schema for the API reference and the native JSON API. Routines whose
-- name starts with "__" are internal.
CREATE OR REPLACE FUNCTION "__GetStoredProcInfo"()
RETURNS TABLE
(
    "StoredProc_Name" TEXT,
    "Internal_Indicator" CHAR(1),
    "Description_Text" TEXT,
    "ReturnType_Name" TEXT,
    "DataTableNames_Csv" TEXT,
    "OutputPropertyNames_Csv" TEXT
)
LANGUAGE sql STABLE
AS $$
    SELECT p.proname::TEXT,
           CASE WHEN left(p.proname, 2) = '__' THEN 'Y' ELSE 'N' END,
           obj_description(p.oid, 'pg_proc'),
           CASE WHEN p.prokind = 'p' THEN NULL
                WHEN p.prorettype = 'refcursor'::regtype THEN 'DataSet'
                WHEN p.proretset THEN 'DataTable'
                ELSE format_type(p.prorettype, NULL) END,
           NULL::TEXT,
           NULL::TEXT
      FROM pg_proc p
      JOIN pg_namespace n ON n.oid = p.pronamespace
     WHERE n.nspname = current_schema()
       AND p.prokind IN ('f', 'p')
     ORDER BY p.proname;
$$;
