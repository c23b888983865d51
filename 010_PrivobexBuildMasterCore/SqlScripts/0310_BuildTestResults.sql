-- Test results recorded by executions, by group and by test. A null filter (or an empty string)
-- means "any"; a null count means no limit.

-- One row per group name.
CREATE OR REPLACE FUNCTION "BuildTestResults_GetAllGroups"()
RETURNS SETOF "BuildTestResults_AllGroups"
LANGUAGE sql STABLE
AS $$
    SELECT DISTINCT ON ("Group_Name") * FROM "BuildTestResults_AllGroups"
     WHERE "Group_Name" IS NOT NULL
     ORDER BY "Group_Name", "Application_Id";
$$;

-- Each execution's totals per group, newest execution first.
CREATE OR REPLACE FUNCTION "BuildTestResults_GetTestGroupResultsForApplication"(applicationId INT, releaseNumber TEXT, buildNumber TEXT, groupName TEXT, maxCount INT)
RETURNS SETOF "BuildTestResults_TestGroupResults"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "BuildTestResults_TestGroupResults"
     WHERE (applicationId IS NULL OR "Application_Id" = applicationId)
       AND (NULLIF(releaseNumber, '') IS NULL OR "Release_Number" = releaseNumber)
       AND (NULLIF(buildNumber, '') IS NULL OR "Build_Number" = buildNumber)
       AND (NULLIF(groupName, '') IS NULL OR "Group_Name" = groupName)
     ORDER BY "Execution_Id" DESC, "Group_Name"
     LIMIT maxCount;
$$;

CREATE OR REPLACE FUNCTION "BuildTestResults_GetTestResults"(executionId INT, groupName TEXT)
RETURNS SETOF "BuildTestResults_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "BuildTestResults_Extended"
     WHERE "Execution_Id" = executionId AND (NULLIF(groupName, '') IS NULL OR "Group_Name" = groupName)
     ORDER BY "Test_Sequence";
$$;

CREATE OR REPLACE FUNCTION "BuildTestResults_GetTestLog"(executionId INT, groupName TEXT, testSequence INT)
RETURNS SETOF "BuildTestResults_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "BuildTestResults_Extended"
     WHERE "Execution_Id" = executionId AND "Test_Sequence" = testSequence
       AND (NULLIF(groupName, '') IS NULL OR "Group_Name" = groupName);
$$;

-- The runs of one test, newest first.
CREATE OR REPLACE FUNCTION "BuildTestResults_GetTestHistory"(testName TEXT, groupName TEXT, applicationId INT, statusCode TEXT, rowLimit INT)
RETURNS SETOF "BuildTestResults_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "BuildTestResults_Extended"
     WHERE "Test_Name" = testName
       AND (NULLIF(groupName, '') IS NULL OR "Group_Name" = groupName)
       AND (applicationId IS NULL OR "Application_Id" = applicationId)
       AND (NULLIF(statusCode, '') IS NULL OR "TestStatus_Code" = statusCode)
     ORDER BY "TestStarted_Date" DESC, "Execution_Id" DESC
     LIMIT rowLimit;
$$;
