-- Builds: lookups, their notes, promotions and executions, their Git/CI/Docker metadata, and purges.
-- A null filter argument (or an empty string) means "any"; a null count means no limit. Lists
-- come newest first.

CREATE OR REPLACE FUNCTION "Builds_GetBuildById"(buildId INT)
RETURNS SETOF "Builds_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Builds_Extended" WHERE "Build_Id" = buildId;
$$;

-- A build is named by its application, release number (none for a build outside a release) and number.
CREATE OR REPLACE FUNCTION "Builds_GetBuild"(applicationId INT, releaseNumber TEXT, buildNumber TEXT)
RETURNS SETOF "Builds_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Builds_Extended"
     WHERE "Application_Id" = applicationId AND "Build_Number" = buildNumber
       AND "Release_Number" IS NOT DISTINCT FROM releaseNumber;
$$;

CREATE OR REPLACE FUNCTION "Builds_GetBuilds"(applicationId INT, releaseNumber TEXT, buildStatus TEXT, maxCount INT)
RETURNS SETOF "Builds_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Builds_Extended"
     WHERE (applicationId IS NULL OR "Application_Id" = applicationId)
       AND (NULLIF(releaseNumber, '') IS NULL OR "Release_Number" = releaseNumber)
       AND (NULLIF(buildStatus, '') IS NULL OR "BuildStatus_Name" = buildStatus)
     ORDER BY "Build_Id" DESC
     LIMIT maxCount;
$$;

CREATE OR REPLACE FUNCTION "Builds_GetBuildsWithGitInfo"(applicationId INT, repositoryName TEXT, branchName TEXT, commitHash BYTEA, rowCount INT)
RETURNS SETOF "Builds_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Builds_Extended"
     WHERE (applicationId IS NULL OR "Application_Id" = applicationId)
       AND "GitRepository_Name" = repositoryName
       AND (branchName IS NULL OR "GitBranch_Name" = branchName)
       AND (commitHash IS NULL OR "GitCommit_Hash" = commitHash)
     ORDER BY "Build_Id" DESC
     LIMIT rowCount;
$$;

-- The latest earlier build of the same application that reached a stage (or was deployed).
CREATE OR REPLACE FUNCTION "Builds_GetPreviousDeployedBuild"(buildId INT)
RETURNS SETOF "Builds_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT p.* FROM "Builds_Extended" p
      JOIN "Builds" b ON b."Build_Id" = buildId
     WHERE p."Application_Id" = b."Application_Id" AND p."Build_Id" < b."Build_Id"
       AND (p."BuildStatus_Name" = 'Deployed' OR p."Furthest_PipelineStage_Name" IS NOT NULL)
     ORDER BY p."Build_Id" DESC
     LIMIT 1;
$$;

-- Number and release as given; without a pipeline the build takes its release's pipeline.
CREATE OR REPLACE PROCEDURE "Builds_UpdateBuild"(buildId INT, buildNumber TEXT, releaseId INT, pipelineName TEXT)
LANGUAGE sql
AS $$
    UPDATE "Builds"
       SET "Build_Number" = buildNumber,
           "Release_Id" = releaseId,
           "Pipeline_Name" = COALESCE(pipelineName, (SELECT r."Pipeline_Name" FROM "Releases" r WHERE r."Release_Id" = releaseId))
     WHERE "Build_Id" = buildId;
$$;

CREATE OR REPLACE PROCEDURE "Builds_SetBuildConfig"(buildId INT, config TEXT)
LANGUAGE sql
AS $$
    UPDATE "Builds" SET "BuildConfiguration_Xml" = config WHERE "Build_Id" = buildId;
$$;

CREATE OR REPLACE PROCEDURE "Builds_SetGitInfo"(buildId INT, repositoryName TEXT, branchName TEXT, gitCommit BYTEA)
LANGUAGE sql
AS $$
    UPDATE "Builds" SET "GitRepository_Name" = repositoryName, "GitBranch_Name" = branchName, "GitCommit_Hash" = gitCommit WHERE "Build_Id" = buildId;
$$;

CREATE OR REPLACE PROCEDURE "Builds_SetCIInfo"(buildId INT, projectName TEXT, buildSource TEXT)
LANGUAGE sql
AS $$
    UPDATE "Builds" SET "CIProject_Name" = projectName, "CIBuild_Id" = buildSource WHERE "Build_Id" = buildId;
$$;

CREATE OR REPLACE PROCEDURE "Builds_SetDockerInfo"(buildId INT, repositoryName TEXT)
LANGUAGE sql
AS $$
    UPDATE "Builds" SET "DockerRepository_Name" = repositoryName WHERE "Build_Id" = buildId;
$$;

-- The pipeline's last stage is done: the build, and the release it belongs to, are deployed.
CREATE OR REPLACE PROCEDURE "Builds_DeployBuild"(buildId INT)
LANGUAGE sql
AS $$
    UPDATE "Builds" SET "BuildStatus_Name" = 'Deployed' WHERE "Build_Id" = buildId;
    UPDATE "Releases" SET "ReleaseStatus_Name" = 'Deployed'
     WHERE "Release_Id" = (SELECT "Release_Id" FROM "Builds" WHERE "Build_Id" = buildId);
$$;

-- Notes: a null sequence adds the next note of the build.

CREATE OR REPLACE FUNCTION "Builds_GetBuildNote"(buildId INT, sequenceNumber INT)
RETURNS SETOF "BuildNotes"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "BuildNotes" WHERE "Build_Id" = buildId AND "BuildNote_Sequence" = sequenceNumber;
$$;

CREATE OR REPLACE PROCEDURE "Builds_CreateOrUpdateBuildNote"(buildId INT, notesText TEXT, sequenceNumber INT)
LANGUAGE sql
AS $$
    INSERT INTO "BuildNotes" ("Build_Id", "BuildNote_Sequence", "Notes_Text", "CreatedOn_Date")
    SELECT buildId, COALESCE(sequenceNumber, (SELECT COALESCE(MAX(n."BuildNote_Sequence"), 0) + 1 FROM "BuildNotes" n WHERE n."Build_Id" = buildId)),
           notesText, (now() AT TIME ZONE 'UTC')
    ON CONFLICT ("Build_Id", "BuildNote_Sequence") DO UPDATE SET "Notes_Text" = EXCLUDED."Notes_Text";
$$;

CREATE OR REPLACE PROCEDURE "Builds_DeleteBuildNote"(buildId INT, sequenceNumber INT)
LANGUAGE sql
AS $$
    DELETE FROM "BuildNotes" WHERE "Build_Id" = buildId AND "BuildNote_Sequence" = sequenceNumber;
$$;

-- Promotions

CREATE OR REPLACE FUNCTION "Builds_GetPromotion"(promotionId INT)
RETURNS SETOF "BuildPromotions_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "BuildPromotions_Extended" WHERE "Promotion_Id" = promotionId;
$$;

CREATE OR REPLACE FUNCTION "Builds_GetPromotions"(buildId INT)
RETURNS SETOF "BuildPromotions_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "BuildPromotions_Extended" WHERE "Build_Id" = buildId ORDER BY "Promoted_Date", "Promotion_Id";
$$;

-- Sets the promotion's status; a reason marks the status as overridden by hand.
CREATE OR REPLACE PROCEDURE "Builds_CompletePromotion"(promotionId INT, promotionStatus TEXT, overrideReason TEXT)
LANGUAGE sql
AS $$
    UPDATE "BuildPromotions"
       SET "PromotionStatus_Name" = promotionStatus,
           "StatusOverridden_Date" = CASE WHEN overrideReason IS NULL THEN "StatusOverridden_Date" ELSE (now() AT TIME ZONE 'UTC') END,
           "StatusOverriddenReason_Text" = COALESCE(overrideReason, "StatusOverriddenReason_Text")
     WHERE "Promotion_Id" = promotionId;
$$;

-- Executions of builds: deployments to stage targets, build (ad hoc) executions, completions.

CREATE OR REPLACE FUNCTION "Builds_GetPipelineStageTargetExecution"(executionId INT)
RETURNS SETOF "PipelineStageTargetExecutions_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "PipelineStageTargetExecutions_Extended" WHERE "Execution_Id" = executionId;
$$;

CREATE OR REPLACE FUNCTION "Builds_GetStageTargetExecutions"(applicationId INT, releaseNumber TEXT, buildNumber TEXT, buildId INT, stageName TEXT, maxCount INT, executionStatus TEXT, environmentId INT)
RETURNS SETOF "PipelineStageTargetExecutions_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "PipelineStageTargetExecutions_Extended"
     WHERE (applicationId IS NULL OR "Application_Id" = applicationId)
       AND (NULLIF(releaseNumber, '') IS NULL OR "Release_Number" = releaseNumber)
       AND (NULLIF(buildNumber, '') IS NULL OR "Build_Number" = buildNumber)
       AND (buildId IS NULL OR "Build_Id" = buildId)
       AND (NULLIF(stageName, '') IS NULL OR "PipelineStage_Name" = stageName)
       AND (NULLIF(executionStatus, '') IS NULL OR "ExecutionStatus_Code" = executionStatus)
       AND (environmentId IS NULL OR "Environment_Id" = environmentId)
     ORDER BY "Execution_Id" DESC
     LIMIT maxCount;
$$;

CREATE OR REPLACE FUNCTION "Builds_GetExecutionsInProgress"()
RETURNS SETOF "PipelineStageTargetExecutions_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "PipelineStageTargetExecutions_Extended" WHERE "ExecutionRunState_Code" <> 'C' ORDER BY "Execution_Id";
$$;

CREATE OR REPLACE FUNCTION "Builds_GetRecentDeployments"(maxCount INT)
RETURNS SETOF "PipelineStageTargetExecutions_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "PipelineStageTargetExecutions_Extended"
     WHERE "ExecutionRunState_Code" = 'C'
     ORDER BY "ExecutionEnded_Date" DESC NULLS LAST, "Execution_Id" DESC
     LIMIT maxCount;
$$;

CREATE OR REPLACE FUNCTION "Builds_GetBuildExecution"(executionId INT)
RETURNS SETOF "BuildExecutions_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "BuildExecutions_Extended" WHERE "Execution_Id" = executionId;
$$;

CREATE OR REPLACE FUNCTION "Builds_GetBuildExecutions"(applicationId INT, releaseNumber TEXT, buildNumber TEXT, buildId INT, maxCount INT, executionStatus TEXT)
RETURNS SETOF "BuildExecutions_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "BuildExecutions_Extended"
     WHERE (applicationId IS NULL OR "Application_Id" = applicationId)
       AND (NULLIF(releaseNumber, '') IS NULL OR "Release_Number" = releaseNumber)
       AND (NULLIF(buildNumber, '') IS NULL OR "Build_Number" = buildNumber)
       AND (buildId IS NULL OR "Build_Id" = buildId)
       AND (NULLIF(executionStatus, '') IS NULL OR "ExecutionStatus_Code" = executionStatus)
     ORDER BY "Execution_Id" DESC
     LIMIT maxCount;
$$;

CREATE OR REPLACE FUNCTION "Builds_GetBuildCompletionExecution"(executionId INT)
RETURNS SETOF "BuildCompletionExecutions_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "BuildCompletionExecutions_Extended" WHERE "Execution_Id" = executionId;
$$;

CREATE OR REPLACE FUNCTION "Builds_GetBuildCompletionExecutions"(applicationId INT, releaseNumber TEXT, buildNumber TEXT, buildId INT, maxCount INT, executionStatus TEXT)
RETURNS SETOF "BuildCompletionExecutions_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "BuildCompletionExecutions_Extended"
     WHERE (applicationId IS NULL OR "Application_Id" = applicationId)
       AND (NULLIF(releaseNumber, '') IS NULL OR "Release_Number" = releaseNumber)
       AND (NULLIF(buildNumber, '') IS NULL OR "Build_Number" = buildNumber)
       AND (buildId IS NULL OR "Build_Id" = buildId)
       AND (NULLIF(executionStatus, '') IS NULL OR "ExecutionStatus_Code" = executionStatus)
     ORDER BY "Execution_Id" DESC
     LIMIT maxCount;
$$;

-- Purges

-- Removes the build with its executions (and so their logs, test results and outputs); notes,
-- variables, promotions, artifacts, packages and containers go with the build.
CREATE OR REPLACE PROCEDURE "Builds_PurgeBuildData"(buildId INT)
LANGUAGE sql
AS $$
    DELETE FROM "Executions" WHERE "Execution_Id" IN (SELECT "Execution_Id" FROM "Executions_Related" WHERE "Build_Id" = buildId);
    DELETE FROM "Builds" WHERE "Build_Id" = buildId;
$$;

-- Deletes the log entries and scopes of the build's finished executions that the filters match;
-- returns the number of log entries deleted.
CREATE OR REPLACE FUNCTION "Builds_PurgeExecutionLogs"(buildId INT, environmentId INT, stageName TEXT, executionStatus TEXT, executionId INT)
RETURNS INT
LANGUAGE sql
AS $$
    WITH x AS (
        SELECT "Execution_Id" FROM "Executions_Related"
         WHERE "ExecutionRunState_Code" = 'C'
           AND (buildId IS NULL OR "Build_Id" = buildId)
           AND (environmentId IS NULL OR "Environment_Id" = environmentId)
           AND (NULLIF(stageName, '') IS NULL OR "PipelineStage_Name" = stageName)
           AND (NULLIF(executionStatus, '') IS NULL OR "ExecutionStatus_Code" = executionStatus)
           AND (executionId IS NULL OR "Execution_Id" = executionId)
    ), scopes AS (
        DELETE FROM "ExecutionLogScopes" WHERE "Execution_Id" IN (SELECT "Execution_Id" FROM x)
    ), entries AS (
        DELETE FROM "ExecutionLogEntries" WHERE "Execution_Id" IN (SELECT "Execution_Id" FROM x) RETURNING 1
    )
    SELECT COUNT(*)::INT FROM entries;
$$;
