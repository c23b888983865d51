-- Working copies that editors keep between requests (pipelines, scripts, templates, configurations).

-- All files, or the one of the name given.
CREATE OR REPLACE FUNCTION "TemporaryFiles_GetFiles"(fileName VARCHAR)
RETURNS SETOF "TemporaryFiles"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "TemporaryFiles" WHERE fileName IS NULL OR "File_Name" = fileName ORDER BY "File_Name";
$$;

-- Creates the file or replaces its content.
CREATE OR REPLACE PROCEDURE "TemporaryFiles_WriteFile"(fileName VARCHAR, contentBytes BYTEA)
LANGUAGE sql
AS $$
    INSERT INTO "TemporaryFiles" ("File_Name", "Content_Bytes", "ModifiedOn_Date") VALUES (fileName, contentBytes, now() AT TIME ZONE 'UTC')
    ON CONFLICT ("File_Name") DO UPDATE SET "Content_Bytes" = EXCLUDED."Content_Bytes", "ModifiedOn_Date" = EXCLUDED."ModifiedOn_Date";
$$;

CREATE OR REPLACE PROCEDURE "TemporaryFiles_DeleteFile"(fileName VARCHAR)
LANGUAGE sql
AS $$
    DELETE FROM "TemporaryFiles" WHERE "File_Name" = fileName;
$$;
