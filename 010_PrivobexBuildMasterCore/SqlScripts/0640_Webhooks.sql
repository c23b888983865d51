-- Webhooks: named endpoints (/api/hooks/<name>) that start a build or plan of an application.

-- Active webhooks only unless includeInactive is 'Y'.
CREATE OR REPLACE FUNCTION "Webhooks_GetWebhooks"(includeInactive VARCHAR)
RETURNS SETOF "Webhooks_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Webhooks_Extended"
     WHERE includeInactive = 'Y' OR "Active_Indicator" = 'Y'
     ORDER BY "Webhook_Name", "Webhook_Id";
$$;

-- By id, or by name (any case) when no id is given.
CREATE OR REPLACE FUNCTION "Webhooks_GetWebhook"(webhookId INT, webhookName VARCHAR)
RETURNS SETOF "Webhooks_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Webhooks_Extended"
     WHERE (webhookId IS NOT NULL AND "Webhook_Id" = webhookId)
        OR (webhookId IS NULL AND lower("Webhook_Name") = lower(webhookName))
     ORDER BY "Webhook_Id"
     LIMIT 1;
$$;

-- Names are unique in any case, since a webhook is called by its name.
CREATE UNIQUE INDEX IF NOT EXISTS "IX__Webhooks__Name" ON "Webhooks" (lower("Webhook_Name"));

CREATE OR REPLACE PROCEDURE "Webhooks_CreateOrUpdateWebhook"(webhookName VARCHAR, applicationId INT, configuration TEXT, active VARCHAR, planName VARCHAR, createVariables VARCHAR, webhookId INT)
LANGUAGE plpgsql
AS $$
BEGIN
    IF webhookId IS NULL THEN
        INSERT INTO "Webhooks" ("Webhook_Name", "Application_Id", "Webhook_Configuration", "Active_Indicator", "Plan_Name", "CreateVariables_Indicator")
        VALUES (webhookName, applicationId, configuration, COALESCE(active, 'Y'), planName, COALESCE(createVariables, 'N'));
    ELSE
        UPDATE "Webhooks"
           SET "Webhook_Name" = webhookName,
               "Application_Id" = applicationId,
               "Webhook_Configuration" = configuration,
               "Active_Indicator" = COALESCE(active, "Active_Indicator"),
               "Plan_Name" = planName,
               "CreateVariables_Indicator" = COALESCE(createVariables, "CreateVariables_Indicator")
         WHERE "Webhook_Id" = webhookId;
    END IF;
END;
$$;

CREATE OR REPLACE PROCEDURE "Webhooks_DeleteWebhook"(webhookId INT)
LANGUAGE sql
AS $$
    DELETE FROM "Webhooks" WHERE "Webhook_Id" = webhookId;
$$;
