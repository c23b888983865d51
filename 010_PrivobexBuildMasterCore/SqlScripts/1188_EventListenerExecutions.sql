-- An execution that runs an event listener's OtterScript for an event occurrence, in the occurrence's application.
CREATE OR REPLACE FUNCTION "Executions_CreateEventListenerExecution"(eventListenerId INT, eventOccurrenceId INT, planText BYTEA, applicationId INT, highAvailability VARCHAR)
RETURNS INT
LANGUAGE plpgsql
AS $$
DECLARE
    id INT := "__Executions_Create"('E', applicationId, highAvailability, NULL);
BEGIN
    INSERT INTO "EventListenerExecutions" ("Execution_Id", "EventListener_Id", "EventOccurrence_Id", "PlanText_Bytes")
    VALUES (id, eventListenerId, eventOccurrenceId, planText);
    RETURN id;
END;
$$;
