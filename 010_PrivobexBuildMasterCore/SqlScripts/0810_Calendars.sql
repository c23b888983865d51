-- Calendars: who changed a calendar last and when, and reading calendars (the older kind) and their views.

ALTER TABLE "Calendars" ADD COLUMN IF NOT EXISTS "ModifiedOn_Date" TIMESTAMP NULL;
ALTER TABLE "Calendars" ADD COLUMN IF NOT EXISTS "ModifiedBy_User_Name" VARCHAR(50) NULL;

CREATE OR REPLACE FUNCTION "Calendars_GetCalendars"()
RETURNS SETOF "Calendars"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Calendars" ORDER BY "Calendar_Name", "Calendar_Id";
$$;

CREATE OR REPLACE FUNCTION "Calendars_GetCalendar"(calendarId INT)
RETURNS SETOF "Calendars"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Calendars" WHERE "Calendar_Id" = calendarId;
$$;

-- In the order they were created: pages address a view by its position.
CREATE OR REPLACE FUNCTION "CalendarViews_GetCalendarViews"(calendarId INT)
RETURNS SETOF "CalendarViews"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "CalendarViews" WHERE "Calendar_Id" = calendarId ORDER BY "CalendarView_Id";
$$;

-- Now stamps the change (and who made it, when given).
DROP PROCEDURE IF EXISTS "Calendars_CreateOrUpdateCalendar"(VARCHAR, VARCHAR, VARCHAR, INT);
CREATE OR REPLACE PROCEDURE "Calendars_CreateOrUpdateCalendar"(calendarName VARCHAR, calendarType_Code VARCHAR, principalName VARCHAR, calendarId INT, modifiedByUserName VARCHAR)
LANGUAGE plpgsql
AS $$
BEGIN
    IF calendarId IS NULL THEN
        INSERT INTO "Calendars" ("Calendar_Name", "CalendarType_Code", "Principal_Name", "ModifiedOn_Date", "ModifiedBy_User_Name")
        VALUES (calendarName, calendarType_Code, principalName, now() AT TIME ZONE 'UTC', modifiedByUserName);
    ELSE
        UPDATE "Calendars" SET "Calendar_Name" = calendarName, "CalendarType_Code" = calendarType_Code, "Principal_Name" = principalName,
               "ModifiedOn_Date" = now() AT TIME ZONE 'UTC', "ModifiedBy_User_Name" = modifiedByUserName
         WHERE "Calendar_Id" = calendarId;
    END IF;
END;
$$;

-- A change to a view is a change to its calendar.
CREATE OR REPLACE PROCEDURE "CalendarViews_CreateOrUpdateCalendarView"(calendarId INT, configuration TEXT, calendarViewId INT)
LANGUAGE plpgsql
AS $$
BEGIN
    IF calendarViewId IS NULL OR NOT EXISTS (SELECT 1 FROM "CalendarViews" WHERE "CalendarView_Id" = calendarViewId) THEN
        INSERT INTO "CalendarViews" ("Calendar_Id", "CalendarView_Configuration") VALUES (calendarId, configuration);
    ELSE
        UPDATE "CalendarViews" SET "Calendar_Id" = calendarId, "CalendarView_Configuration" = configuration WHERE "CalendarView_Id" = calendarViewId;
    END IF;
    UPDATE "Calendars" SET "ModifiedOn_Date" = now() AT TIME ZONE 'UTC' WHERE "Calendar_Id" = calendarId;
END;
$$;

CREATE OR REPLACE PROCEDURE "Calendars_DeleteCalendarView"(calendarViewId INT)
LANGUAGE sql
AS $$
    UPDATE "Calendars" SET "ModifiedOn_Date" = now() AT TIME ZONE 'UTC'
     WHERE "Calendar_Id" = (SELECT "Calendar_Id" FROM "CalendarViews" WHERE "CalendarView_Id" = calendarViewId);
    DELETE FROM "CalendarViews" WHERE "CalendarView_Id" = calendarViewId;
$$;

-- Calendars (the newer kind): when a calendar was last changed.
ALTER TABLE "Calendars26" ADD COLUMN IF NOT EXISTS "ModifiedOn_Date" TIMESTAMP NULL;

CREATE OR REPLACE PROCEDURE "Calendars26_CreateOrUpdateCalendar"(calendarName VARCHAR, configuration TEXT, calendarId INT)
LANGUAGE plpgsql
AS $$
BEGIN
    IF calendarId IS NULL THEN
        INSERT INTO "Calendars26" ("Calendar_Name", "Calendar_Configuration", "ModifiedOn_Date") VALUES (calendarName, configuration, now() AT TIME ZONE 'UTC');
    ELSE
        UPDATE "Calendars26" SET "Calendar_Name" = calendarName, "Calendar_Configuration" = configuration, "ModifiedOn_Date" = now() AT TIME ZONE 'UTC'
         WHERE "Calendar_Id" = calendarId;
    END IF;
END;
$$;
