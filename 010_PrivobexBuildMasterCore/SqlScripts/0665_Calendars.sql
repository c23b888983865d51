-- Calendars (the older kind): a named calendar of a type for a principal, with views.

CREATE OR REPLACE PROCEDURE "Calendars_CreateOrUpdateCalendar"(calendarName VARCHAR, calendarType_Code VARCHAR, principalName VARCHAR, calendarId INT)
LANGUAGE plpgsql
AS $$
BEGIN
    IF calendarId IS NULL THEN
        INSERT INTO "Calendars" ("Calendar_Name", "CalendarType_Code", "Principal_Name") VALUES (calendarName, calendarType_Code, principalName);
    ELSE
        UPDATE "Calendars" SET "Calendar_Name" = calendarName, "CalendarType_Code" = calendarType_Code, "Principal_Name" = principalName
         WHERE "Calendar_Id" = calendarId;
    END IF;
END;
$$;

-- Its views go with it.
CREATE OR REPLACE PROCEDURE "Calendars_DeleteCalendar"(calendarId INT)
LANGUAGE sql
AS $$
    DELETE FROM "Calendars" WHERE "Calendar_Id" = calendarId;
$$;

CREATE OR REPLACE PROCEDURE "Calendars_DeleteCalendarView"(calendarViewId INT)
LANGUAGE sql
AS $$
    DELETE FROM "CalendarViews" WHERE "CalendarView_Id" = calendarViewId;
$$;

-- The application's deployments (pipeline stage executions in the given run state) that ran
-- within the dates.
CREATE OR REPLACE FUNCTION "Calendars_GetDeployments"(executionRunState_Code VARCHAR, startDate TIMESTAMP, endDate TIMESTAMP, applicationId INT)
RETURNS TABLE ("Application_Id" INT, "Application_Name" VARCHAR, "Release_Id" INT, "Release_Name" VARCHAR, "Pipeline_Name" VARCHAR,
               "PipelineStage_Name" VARCHAR, "Start_Date" TIMESTAMP, "End_Date" TIMESTAMP)
LANGUAGE sql STABLE
AS $$
    SELECT d."Application_Id", d."Application_Name", d."Release_Id", d."Release_Name", d."Pipeline_Name",
           d."PipelineStage_Name", d."ExecutionStart_Date", COALESCE(d."ExecutionEnded_Date", d."ExecutionStart_Date")
      FROM "PipelineStageDeploymentExecutions_Extended" d
     WHERE (executionRunState_Code IS NULL OR d."ExecutionRunState_Code" = executionRunState_Code)
       AND (applicationId IS NULL OR d."Application_Id" = applicationId)
       AND d."ExecutionStart_Date" < endDate + INTERVAL '1 day'
       AND COALESCE(d."ExecutionEnded_Date", d."ExecutionStart_Date") >= startDate
     ORDER BY d."ExecutionStart_Date";
$$;
