-- Resource monitors: watch a secure resource (or run on a schedule) and trigger on a change of
-- the states they store per scope.

-- The monitor's own settings (what to watch), beside its trigger; the view shows them last.
ALTER TABLE "ResourceMonitors" ADD COLUMN IF NOT EXISTS "ResourceMonitor_Configuration" TEXT NULL;

CREATE OR REPLACE VIEW "ResourceMonitors_Extended" AS
SELECT m."ResourceMonitor_Id",
       m."Application_Id",
       a."Application_Name",
       m."SecureResource_Id",
       sr."SecureResource_Name",
       sr."Configuration_Xml" AS "SecureResource_Configuration",
       m."Trigger_Configuration",
       m."Inactive_Indicator",
       m."LastRun_Date",
       m."LastRunErrorMessage_Text",
       m."LastRunErrorStack_Text",
       m."ResourceMonitor_Configuration"
  FROM "ResourceMonitors" m
  LEFT JOIN "Applications" a ON a."Application_Id" = m."Application_Id"
  LEFT JOIN "SecureResources" sr ON sr."SecureResource_Id" = m."SecureResource_Id";

-- Two result sets: the monitors (all, or those of an application or resource) and their states.
CREATE OR REPLACE FUNCTION "ResourceMonitors_GetResourceMonitors"(applicationId INT, resourceId INT)
RETURNS SETOF REFCURSOR
LANGUAGE plpgsql
AS $$
DECLARE
    monitors REFCURSOR;
    states REFCURSOR;
BEGIN
    OPEN monitors FOR
        SELECT m.* FROM "ResourceMonitors_Extended" m
         WHERE (applicationId IS NULL OR m."Application_Id" = applicationId)
           AND (resourceId IS NULL OR m."SecureResource_Id" = resourceId)
         ORDER BY m."ResourceMonitor_Id";
    RETURN NEXT monitors;
    OPEN states FOR
        SELECT s.* FROM "ResourceMonitorStates" s
          JOIN "ResourceMonitors" m ON m."ResourceMonitor_Id" = s."ResourceMonitor_Id"
         WHERE (applicationId IS NULL OR m."Application_Id" = applicationId)
           AND (resourceId IS NULL OR m."SecureResource_Id" = resourceId)
         ORDER BY s."ResourceMonitor_Id", s."State_Name";
    RETURN NEXT states;
END;
$$;

CREATE OR REPLACE FUNCTION "ResourceMonitors_CreateOrUpdateResourceMonitor"(monitorConfiguration TEXT, triggerConfiguration TEXT, applicationId INT, secureResourceId INT, inactive VARCHAR, resourceMonitorId INT)
RETURNS INT
LANGUAGE plpgsql
AS $$
DECLARE
    id INT := resourceMonitorId;
BEGIN
    IF id IS NULL THEN
        INSERT INTO "ResourceMonitors" ("ResourceMonitor_Configuration", "Trigger_Configuration", "Application_Id", "SecureResource_Id", "Inactive_Indicator")
        VALUES (monitorConfiguration, triggerConfiguration, applicationId, secureResourceId, COALESCE(inactive, 'N'))
        RETURNING "ResourceMonitor_Id" INTO id;
    ELSE
        UPDATE "ResourceMonitors"
           SET "ResourceMonitor_Configuration" = monitorConfiguration,
               "Trigger_Configuration" = triggerConfiguration,
               "Application_Id" = applicationId,
               "SecureResource_Id" = COALESCE(secureResourceId, "SecureResource_Id"),
               "Inactive_Indicator" = COALESCE(inactive, "Inactive_Indicator")
         WHERE "ResourceMonitor_Id" = id;
    END IF;
    RETURN id;
END;
$$;

-- Its states go with it.
CREATE OR REPLACE PROCEDURE "ResourceMonitors_DeleteResourceMonitor"(resourceMonitorId INT)
LANGUAGE sql
AS $$
    DELETE FROM "ResourceMonitors" WHERE "ResourceMonitor_Id" = resourceMonitorId;
$$;

-- Records a run: the states (a JSON array of {Scope_Name, ResourceMonitorState_Configuration})
-- replace the stored ones, and the run's date and error (or none) are kept.
CREATE OR REPLACE PROCEDURE "ResourceMonitors_UpdateStates"(resourceMonitorId INT, states TEXT, errorMessage TEXT, errorStack TEXT)
LANGUAGE sql
AS $$
    DELETE FROM "ResourceMonitorStates" WHERE "ResourceMonitor_Id" = resourceMonitorId;
    INSERT INTO "ResourceMonitorStates" ("ResourceMonitor_Id", "State_Name", "State_Configuration")
    SELECT DISTINCT ON (x."Scope_Name") resourceMonitorId, x."Scope_Name", x."ResourceMonitorState_Configuration"
      FROM json_to_recordset(COALESCE(states, '[]')::json) AS x("Scope_Name" VARCHAR, "ResourceMonitorState_Configuration" TEXT)
     WHERE x."Scope_Name" IS NOT NULL;
    UPDATE "ResourceMonitors"
       SET "LastRun_Date" = (now() AT TIME ZONE 'UTC'),
           "LastRunErrorMessage_Text" = errorMessage,
           "LastRunErrorStack_Text" = errorStack
     WHERE "ResourceMonitor_Id" = resourceMonitorId;
$$;
