-- Calendars: a named calendar whose configuration picks the applications it shows
-- (<ApplicationIds><Item>id</Item>...</ApplicationIds> in its persisted object; none shows all).

CREATE OR REPLACE FUNCTION "Calendars26_GetCalendars"()
RETURNS SETOF "Calendars26"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Calendars26" ORDER BY "Calendar_Name";
$$;

CREATE OR REPLACE FUNCTION "Calendars26_GetCalendar"(calendarId INT)
RETURNS SETOF "Calendars26"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Calendars26" WHERE "Calendar_Id" = calendarId;
$$;

-- A duplicate name fails on the unique key.
CREATE OR REPLACE PROCEDURE "Calendars26_CreateOrUpdateCalendar"(calendarName VARCHAR, configuration TEXT, calendarId INT)
LANGUAGE plpgsql
AS $$
BEGIN
    IF calendarId IS NULL THEN
        INSERT INTO "Calendars26" ("Calendar_Name", "Calendar_Configuration") VALUES (calendarName, configuration);
    ELSE
        UPDATE "Calendars26" SET "Calendar_Name" = calendarName, "Calendar_Configuration" = configuration WHERE "Calendar_Id" = calendarId;
    END IF;
END;
$$;

CREATE OR REPLACE PROCEDURE "Calendars26_DeleteCalendar"(calendarId INT)
LANGUAGE sql
AS $$
    DELETE FROM "Calendars26" WHERE "Calendar_Id" = calendarId;
$$;

-- (helper) whether the calendar shows the application.
CREATE OR REPLACE FUNCTION "__Calendars26_ShowsApplication"(calendarId INT, applicationId INT)
RETURNS BOOLEAN
LANGUAGE sql STABLE
AS $$
    SELECT COALESCE((
        SELECT cardinality(ids) = 0 OR applicationId::text = ANY (ids)
          FROM (SELECT COALESCE(xpath('/*/ApplicationIds/Item/text()', c."Calendar_Configuration"::xml)::text[], '{}') AS ids
                  FROM "Calendars26" c WHERE c."Calendar_Id" = calendarId AND c."Calendar_Configuration" IS NOT NULL) x), TRUE);
$$;

CREATE OR REPLACE FUNCTION "Calendars26_GetScheduledPromotions"(calendarId INT, startDate TIMESTAMP, endDate TIMESTAMP)
RETURNS SETOF "BuildPromotionsScheduled_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT s.* FROM "BuildPromotionsScheduled_Extended" s
     WHERE s."PromoteOn_Date" >= startDate AND s."PromoteOn_Date" < endDate + INTERVAL '1 day'
       AND "__Calendars26_ShowsApplication"(calendarId, s."Application_Id")
     ORDER BY s."PromoteOn_Date";
$$;

CREATE OR REPLACE FUNCTION "Calendars26_GetReleaseTargetDates"(calendarId INT, startDate TIMESTAMP, endDate TIMESTAMP)
RETURNS SETOF "ReleaseTargetDates_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT t.* FROM "ReleaseTargetDates_Extended" t
     WHERE t."Start_Date" < endDate + INTERVAL '1 day' AND t."End_Date" >= startDate
       AND "__Calendars26_ShowsApplication"(calendarId, t."Application_Id")
     ORDER BY t."Start_Date";
$$;
