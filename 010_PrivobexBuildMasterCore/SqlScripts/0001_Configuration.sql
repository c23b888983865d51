-- The configuration table: every BuildMasterConfig setting, by key, as text.
CREATE TABLE "Configuration"
(
    "Key_Name" VARCHAR(100) NOT NULL,
    "Value_Text" TEXT NULL,

    CONSTRAINT "PK__Configuration" PRIMARY KEY ("Key_Name")
);

CREATE OR REPLACE FUNCTION "Configuration_GetValue"("Key_Name" VARCHAR(100))
RETURNS SETOF "Configuration"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Configuration" WHERE "Key_Name" = $1;
$$;

CREATE OR REPLACE PROCEDURE "Configuration_SetValue"("Key_Name" VARCHAR(100), "Value_Text" TEXT)
LANGUAGE sql
AS $$
    INSERT INTO "Configuration" ("Key_Name", "Value_Text")
    VALUES ($1, $2)
    ON CONFLICT ("Key_Name") DO UPDATE SET "Value_Text" = EXCLUDED."Value_Text";
$$;
