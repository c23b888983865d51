-- Setup templates that new applications are created from.

CREATE OR REPLACE FUNCTION "SetupTemplates_GetSetupTemplates"()
RETURNS SETOF "SetupTemplates"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "SetupTemplates" ORDER BY "SetupTemplate_Name", "SetupTemplate_Id";
$$;

-- A new template when no existing id is given.
CREATE OR REPLACE PROCEDURE "SetupTemplates_CreateOrUpdateSetupTemplate"(setupTemplateName VARCHAR, configuration TEXT, active_Indicator VARCHAR, existingSetupTemplate_Id INT)
LANGUAGE plpgsql
AS $$
BEGIN
    IF existingSetupTemplate_Id IS NULL THEN
        INSERT INTO "SetupTemplates" ("SetupTemplate_Name", "SetupTemplate_Configuration", "Active_Indicator")
        VALUES (setupTemplateName, configuration, COALESCE(active_Indicator, 'Y'));
    ELSE
        UPDATE "SetupTemplates"
           SET "SetupTemplate_Name" = setupTemplateName, "SetupTemplate_Configuration" = configuration,
               "Active_Indicator" = COALESCE(active_Indicator, "Active_Indicator")
         WHERE "SetupTemplate_Id" = existingSetupTemplate_Id;
    END IF;
END;
$$;

CREATE OR REPLACE PROCEDURE "SetupTemplates_DeleteSetupTemplate"(setupTemplateId INT)
LANGUAGE sql
AS $$
    DELETE FROM "SetupTemplates" WHERE "SetupTemplate_Id" = setupTemplateId;
$$;
