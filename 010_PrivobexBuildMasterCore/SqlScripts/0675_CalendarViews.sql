-- The saved views of a calendar (the older kind).

CREATE OR REPLACE PROCEDURE "CalendarViews_CreateOrUpdateCalendarView"(calendarId INT, configuration TEXT, calendarViewId INT)
LANGUAGE plpgsql
AS $$
BEGIN
    IF calendarViewId IS NULL OR NOT EXISTS (SELECT 1 FROM "CalendarViews" WHERE "CalendarView_Id" = calendarViewId) THEN
        INSERT INTO "CalendarViews" ("Calendar_Id", "CalendarView_Configuration") VALUES (calendarId, configuration);
    ELSE
        UPDATE "CalendarViews" SET "Calendar_Id" = calendarId, "CalendarView_Configuration" = configuration WHERE "CalendarView_Id" = calendarViewId;
    END IF;
END;
$$;
