-- Event listeners and their filters: events, applications, application groups, pipeline stages.

-- Whether the listener applies to the application: no application given, no application filter,
-- or a filter that names it.
CREATE OR REPLACE FUNCTION "__EventListeners_AppliesTo"(eventListenerId INT, applicationId INT)
RETURNS BOOLEAN
LANGUAGE sql STABLE
AS $$
    SELECT applicationId IS NULL
        OR NOT EXISTS (SELECT 1 FROM "EventListenerApplications" a WHERE a."EventListener_Id" = eventListenerId)
        OR EXISTS (SELECT 1 FROM "EventListenerApplications" a WHERE a."EventListener_Id" = eventListenerId AND a."Application_Id" = applicationId);
$$;

-- The listeners that apply to the application given (all for null), then their events,
-- applications, application groups and stages.
CREATE OR REPLACE FUNCTION "EventListeners_GetEventListeners"(applicationId INT)
RETURNS SETOF refcursor
LANGUAGE plpgsql
AS $$
DECLARE
    listeners refcursor;
    events refcursor;
    applications refcursor;
    groups refcursor;
    stages refcursor;
BEGIN
    OPEN listeners FOR SELECT * FROM "EventListeners" WHERE "__EventListeners_AppliesTo"("EventListener_Id", applicationId) ORDER BY "EventListener_Id";
    RETURN NEXT listeners;
    OPEN events FOR SELECT * FROM "EventListenerEvents" WHERE "__EventListeners_AppliesTo"("EventListener_Id", applicationId);
    RETURN NEXT events;
    OPEN applications FOR SELECT * FROM "EventListenerApplications" WHERE "__EventListeners_AppliesTo"("EventListener_Id", applicationId);
    RETURN NEXT applications;
    OPEN groups FOR SELECT * FROM "EventListenerApplicationGroups" WHERE "__EventListeners_AppliesTo"("EventListener_Id", applicationId);
    RETURN NEXT groups;
    OPEN stages FOR SELECT * FROM "EventListenerStages" WHERE "__EventListeners_AppliesTo"("EventListener_Id", applicationId);
    RETURN NEXT stages;
END;
$$;

-- One listener, in the same sets as above.
CREATE OR REPLACE FUNCTION "EventListeners_GetEventListener"(eventListenerId INT)
RETURNS SETOF refcursor
LANGUAGE plpgsql
AS $$
DECLARE
    listeners refcursor;
    events refcursor;
    applications refcursor;
    groups refcursor;
    stages refcursor;
BEGIN
    OPEN listeners FOR SELECT * FROM "EventListeners" WHERE "EventListener_Id" = eventListenerId;
    RETURN NEXT listeners;
    OPEN events FOR SELECT * FROM "EventListenerEvents" WHERE "EventListener_Id" = eventListenerId;
    RETURN NEXT events;
    OPEN applications FOR SELECT * FROM "EventListenerApplications" WHERE "EventListener_Id" = eventListenerId;
    RETURN NEXT applications;
    OPEN groups FOR SELECT * FROM "EventListenerApplicationGroups" WHERE "EventListener_Id" = eventListenerId;
    RETURN NEXT groups;
    OPEN stages FOR SELECT * FROM "EventListenerStages" WHERE "EventListener_Id" = eventListenerId;
    RETURN NEXT stages;
END;
$$;

-- Without an id, a new listener owned by the user given; with one, the listener keeps its owner.
-- Its filters are replaced by those given: event codes and application and group ids as
-- comma-separated lists, stage names split by the separator given; empty entries are skipped.
CREATE OR REPLACE PROCEDURE "EventListeners_CreateOrUpdateEventListener"(eventListenerName VARCHAR, configuration TEXT, ownerUserName VARCHAR, active BOOLEAN,
    eventCodesCsv TEXT, applicationIdsCsv TEXT, applicationGroupIdsCsv TEXT, stageNames TEXT, stageNamesSeparator TEXT, eventListenerId INT)
LANGUAGE plpgsql
AS $$
DECLARE
    id INT := eventListenerId;
BEGIN
    IF id IS NULL THEN
        INSERT INTO "EventListeners" ("EventListener_Name", "EventListener_Configuration", "Owner_User_Name", "Active_Indicator")
        VALUES (eventListenerName, configuration, ownerUserName, CASE WHEN active THEN 'Y' ELSE 'N' END)
        RETURNING "EventListener_Id" INTO id;
    ELSE
        UPDATE "EventListeners"
           SET "EventListener_Name" = eventListenerName,
               "EventListener_Configuration" = configuration,
               "Active_Indicator" = CASE WHEN active THEN 'Y' ELSE 'N' END
         WHERE "EventListener_Id" = id;
        IF NOT FOUND THEN
            RAISE EXCEPTION 'Event listener % not found.', id;
        END IF;
        DELETE FROM "EventListenerEvents" WHERE "EventListener_Id" = id;
        DELETE FROM "EventListenerApplications" WHERE "EventListener_Id" = id;
        DELETE FROM "EventListenerApplicationGroups" WHERE "EventListener_Id" = id;
        DELETE FROM "EventListenerStages" WHERE "EventListener_Id" = id;
    END IF;

    INSERT INTO "EventListenerEvents" ("EventListener_Id", "Event_Code")
    SELECT DISTINCT id, trim(v) FROM unnest(string_to_array(eventCodesCsv, ',')) v WHERE trim(v) <> '';
    INSERT INTO "EventListenerApplications" ("EventListener_Id", "Application_Id")
    SELECT DISTINCT id, trim(v)::INT FROM unnest(string_to_array(applicationIdsCsv, ',')) v WHERE trim(v) <> '';
    INSERT INTO "EventListenerApplicationGroups" ("EventListener_Id", "ApplicationGroup_Id")
    SELECT DISTINCT id, trim(v)::INT FROM unnest(string_to_array(applicationGroupIdsCsv, ',')) v WHERE trim(v) <> '';
    INSERT INTO "EventListenerStages" ("EventListener_Id", "PipelineStage_Name")
    SELECT DISTINCT id, trim(v) FROM unnest(string_to_array(stageNames, COALESCE(stageNamesSeparator, ','))) v WHERE trim(v) <> '';
END;
$$;

-- Its filters go with it.
CREATE OR REPLACE PROCEDURE "EventListeners_DeleteEventListener"(eventListenerId INT)
LANGUAGE sql
AS $$
    DELETE FROM "EventListeners" WHERE "EventListener_Id" = eventListenerId;
$$;
