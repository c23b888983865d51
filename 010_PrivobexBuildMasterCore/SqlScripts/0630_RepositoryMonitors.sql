-- Repository monitors: watch a repository's branches for an application (or group) and start a
-- build or plan on a change; their per-branch states.

-- Active monitors only unless includeInactive is 'Y'.
CREATE OR REPLACE FUNCTION "RepositoryMonitors_GetRepositoryMonitors"(includeInactive VARCHAR)
RETURNS SETOF "RepositoryMonitors_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "RepositoryMonitors_Extended"
     WHERE includeInactive = 'Y' OR "Active_Indicator" = 'Y'
     ORDER BY "RepositoryMonitor_Name", "RepositoryMonitor_Id";
$$;

-- Two result sets: the monitor, and its stored branch states.
CREATE OR REPLACE FUNCTION "RepositoryMonitors_GetRepositoryMonitor"(repositoryMonitorId INT)
RETURNS SETOF REFCURSOR
LANGUAGE plpgsql
AS $$
DECLARE
    monitors REFCURSOR;
    states REFCURSOR;
BEGIN
    OPEN monitors FOR SELECT * FROM "RepositoryMonitors_Extended" WHERE "RepositoryMonitor_Id" = repositoryMonitorId;
    RETURN NEXT monitors;
    OPEN states FOR SELECT * FROM "RepositoryMonitorStates" WHERE "RepositoryMonitor_Id" = repositoryMonitorId ORDER BY "Application_Id", "Branch_Name";
    RETURN NEXT states;
END;
$$;

CREATE OR REPLACE PROCEDURE "RepositoryMonitors_CreateOrUpdateRepositoryMonitor"(monitorName VARCHAR, applicationId INT, applicationGroupId INT, configuration TEXT, cronExpression VARCHAR, active VARCHAR,
    executeOnServerId INT, planName VARCHAR, branchFilter TEXT, createVariables VARCHAR, releaseNumberFilter TEXT, repositoryMonitorId INT)
LANGUAGE plpgsql
AS $$
BEGIN
    IF repositoryMonitorId IS NULL THEN
        INSERT INTO "RepositoryMonitors" ("RepositoryMonitor_Name", "Application_Id", "ApplicationGroup_Id", "RepositoryMonitor_Configuration", "CronExpression_Text", "Active_Indicator",
                                          "ExecuteOn_Server_Id", "Plan_Name", "BranchFilter_Text", "CreateVariables_Indicator", "ReleaseNumberFilter_Text")
        VALUES (monitorName, applicationId, applicationGroupId, configuration, cronExpression, COALESCE(active, 'Y'),
                executeOnServerId, planName, branchFilter, COALESCE(createVariables, 'N'), NULLIF(releaseNumberFilter, ''));
    ELSE
        UPDATE "RepositoryMonitors"
           SET "RepositoryMonitor_Name" = monitorName,
               "Application_Id" = applicationId,
               "ApplicationGroup_Id" = applicationGroupId,
               "RepositoryMonitor_Configuration" = configuration,
               "CronExpression_Text" = cronExpression,
               "Active_Indicator" = COALESCE(active, "Active_Indicator"),
               "ExecuteOn_Server_Id" = executeOnServerId,
               "Plan_Name" = planName,
               "BranchFilter_Text" = branchFilter,
               "CreateVariables_Indicator" = COALESCE(createVariables, "CreateVariables_Indicator"),
               "ReleaseNumberFilter_Text" = NULLIF(releaseNumberFilter, '')
         WHERE "RepositoryMonitor_Id" = repositoryMonitorId;
    END IF;
END;
$$;

-- Its states go with it.
CREATE OR REPLACE PROCEDURE "RepositoryMonitors_DeleteRepositoryMonitor"(repositoryMonitorId INT)
LANGUAGE sql
AS $$
    DELETE FROM "RepositoryMonitors" WHERE "RepositoryMonitor_Id" = repositoryMonitorId;
$$;

CREATE OR REPLACE PROCEDURE "RepositoryMonitors_SetLastRunDate"(repositoryMonitorId INT, lastRunDate TIMESTAMP)
LANGUAGE sql
AS $$
    UPDATE "RepositoryMonitors" SET "LastRun_Date" = lastRunDate WHERE "RepositoryMonitor_Id" = repositoryMonitorId;
$$;

-- The branch's stored state; no state removes it.
CREATE OR REPLACE PROCEDURE "RepositoryMonitors_SetState"(repositoryMonitorId INT, applicationId INT, branchName VARCHAR, stateConfiguration TEXT)
LANGUAGE plpgsql
AS $$
BEGIN
    IF stateConfiguration IS NULL THEN
        DELETE FROM "RepositoryMonitorStates"
         WHERE "RepositoryMonitor_Id" = repositoryMonitorId AND "Application_Id" = COALESCE(applicationId, 0) AND "Branch_Name" = branchName;
    ELSE
        INSERT INTO "RepositoryMonitorStates" ("RepositoryMonitor_Id", "Application_Id", "Branch_Name", "RepositoryState_Configuration")
        VALUES (repositoryMonitorId, COALESCE(applicationId, 0), branchName, stateConfiguration)
        ON CONFLICT ("RepositoryMonitor_Id", "Application_Id", "Branch_Name") DO UPDATE SET "RepositoryState_Configuration" = EXCLUDED."RepositoryState_Configuration";
    END IF;
END;
$$;
