-- Records one unit test's result for an execution (the test operations call it for each test they ran), after
-- the results the execution recorded already.
CREATE OR REPLACE PROCEDURE "BuildTestResults_RecordTestResult"(executionId INT, groupName TEXT, testName TEXT, testStatusCode TEXT, testResultText TEXT, testStartedDate TIMESTAMP, testEndedDate TIMESTAMP)
LANGUAGE sql
AS $$
    INSERT INTO "BuildTestResults" ("Execution_Id", "Test_Sequence", "Group_Name", "Test_Name", "TestStatus_Code", "TestResult_Text", "TestStarted_Date", "TestEnded_Date")
    SELECT executionId, COALESCE(MAX("Test_Sequence"), 0) + 1, groupName, testName, testStatusCode, testResultText, testStartedDate, testEndedDate
      FROM "BuildTestResults" WHERE "Execution_Id" = executionId;
$$;
