-- Event occurrences: what happened, with its details, for the events page and the event listeners.

-- The occurrence, then its details.
CREATE OR REPLACE FUNCTION "Events_GetEventOccurrence"(eventOccurrenceId INT)
RETURNS SETOF refcursor
LANGUAGE plpgsql
AS $$
DECLARE
    occurrences refcursor;
    details refcursor;
BEGIN
    OPEN occurrences FOR SELECT * FROM "EventOccurences_Extended" WHERE "EventOccurence_Id" = eventOccurrenceId;
    RETURN NEXT occurrences;
    OPEN details FOR SELECT * FROM "EventOccurenceDetails" WHERE "EventOccurence_Id" = eventOccurrenceId ORDER BY "Detail_Name";
    RETURN NEXT details;
END;
$$;

-- Newest first; an application, a row count or an occurrence to start after (only later ones)
-- narrows the list when given.
CREATE OR REPLACE FUNCTION "Events_GetEventOccurrences"(applicationId INT, numberOfRows INT, afterEventOccurrenceId INT)
RETURNS SETOF "EventOccurences_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "EventOccurences_Extended"
     WHERE (applicationId IS NULL OR "Application_Id" = applicationId)
       AND (afterEventOccurrenceId IS NULL OR "EventOccurence_Id" > afterEventOccurrenceId)
     ORDER BY "EventOccurence_Id" DESC
     LIMIT numberOfRows;
$$;
