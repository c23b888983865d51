-- Applications and their deployables.

-- By id, by name (any case, the exact spelling first), or by both; nothing when neither is given.
CREATE OR REPLACE FUNCTION "Applications_GetApplication"(applicationId INT, applicationName VARCHAR)
RETURNS SETOF "Applications_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Applications_Extended"
     WHERE (applicationId IS NOT NULL OR applicationName IS NOT NULL)
       AND (applicationId IS NULL OR "Application_Id" = applicationId)
       AND (applicationName IS NULL OR lower("Application_Name") = lower(applicationName))
     ORDER BY "Application_Name" = applicationName DESC;
$$;

CREATE OR REPLACE FUNCTION "Applications_GetApplications"(active_Indicator VARCHAR)
RETURNS SETOF "Applications_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Applications_Extended"
     WHERE active_Indicator IS NULL OR "Active_Indicator" = active_Indicator
     ORDER BY "Application_Name";
$$;

-- The raft by name; null for no name; an unknown name is refused.
CREATE OR REPLACE FUNCTION "__Applications_RaftId"(raftName VARCHAR)
RETURNS INT
LANGUAGE plpgsql STABLE
AS $$
DECLARE
    id INT;
BEGIN
    IF raftName IS NULL THEN
        RETURN NULL;
    END IF;
    SELECT "Raft_Id" INTO id FROM "Rafts" WHERE "Raft_Name" = raftName;
    IF id IS NULL THEN
        RAISE EXCEPTION 'Raft "%" not found.', raftName;
    END IF;
    RETURN id;
END;
$$;

-- A duplicate name fails on the unique key.
CREATE OR REPLACE FUNCTION "Applications_CreateApplication"(applicationName VARCHAR, releaseNumberSchemeName VARCHAR, buildNumberSchemeName VARCHAR, applicationGroupId INT,
    applicationDescription TEXT, taskConfigurationXml TEXT, raftName VARCHAR, notes TEXT)
RETURNS INT
LANGUAGE sql
AS $$
    INSERT INTO "Applications" ("Application_Name", "ReleaseNumber_Scheme_Name", "BuildNumber_Scheme_Name", "ApplicationGroup_Id",
                                "Application_Description", "ApplicationConfiguration_Xml", "Raft_Id", "Notes_Text")
    VALUES (applicationName, releaseNumberSchemeName, buildNumberSchemeName, applicationGroupId,
            applicationDescription, taskConfigurationXml, "__Applications_RaftId"(raftName), notes)
    RETURNING "Application_Id";
$$;

-- Name, description and group are set as given; a null number scheme, configuration or raft keeps
-- the stored one.
CREATE OR REPLACE PROCEDURE "Applications_EditApplication"(applicationId INT, applicationName VARCHAR, applicationDescription TEXT, applicationGroupId INT,
    releaseNumberSchemeName VARCHAR, buildNumberSchemeName VARCHAR, configurationXml TEXT, raftName VARCHAR)
LANGUAGE sql
AS $$
    UPDATE "Applications"
       SET "Application_Name" = applicationName,
           "Application_Description" = applicationDescription,
           "ApplicationGroup_Id" = applicationGroupId,
           "ReleaseNumber_Scheme_Name" = COALESCE(releaseNumberSchemeName, "ReleaseNumber_Scheme_Name"),
           "BuildNumber_Scheme_Name" = COALESCE(buildNumberSchemeName, "BuildNumber_Scheme_Name"),
           "ApplicationConfiguration_Xml" = COALESCE(configurationXml, "ApplicationConfiguration_Xml"),
           "Raft_Id" = COALESCE("__Applications_RaftId"(raftName), "Raft_Id")
     WHERE "Application_Id" = applicationId;
$$;

CREATE OR REPLACE PROCEDURE "Applications_DeactivateApplication"(applicationId INT)
LANGUAGE sql
AS $$
    UPDATE "Applications" SET "Active_Indicator" = 'N' WHERE "Application_Id" = applicationId;
$$;

CREATE OR REPLACE PROCEDURE "Applications_ReactivateApplication"(applicationId INT)
LANGUAGE sql
AS $$
    UPDATE "Applications" SET "Active_Indicator" = 'Y' WHERE "Application_Id" = applicationId;
$$;

-- The application and everything that hangs off it (releases, builds, executions, deployables,
-- variables, raft items... go by their keys' ON DELETE CASCADE).
CREATE OR REPLACE PROCEDURE "Applications_PurgeApplicationData"(applicationId INT)
LANGUAGE sql
AS $$
    DELETE FROM "RepositoryMonitorStates" WHERE "Application_Id" = applicationId;
    DELETE FROM "Applications" WHERE "Application_Id" = applicationId;
$$;

-- Applications in the group or in any group below it; every application when no group is given.
CREATE OR REPLACE FUNCTION "__Applications_InGroup"(applicationGroupId INT)
RETURNS SETOF INT
LANGUAGE sql STABLE
AS $$
    WITH RECURSIVE sub AS (
        SELECT applicationGroupId AS id
        UNION
        SELECT g."ApplicationGroup_Id" FROM "ApplicationGroups" g JOIN sub ON g."Parent_ApplicationGroup_Id" = sub.id
    )
    SELECT a."Application_Id" FROM "Applications" a
     WHERE applicationGroupId IS NULL OR a."ApplicationGroup_Id" IN (SELECT id FROM sub);
$$;

CREATE OR REPLACE FUNCTION "Applications_GetLatestEnvironmentExecutions"(applicationId INT, applicationGroupId INT)
RETURNS SETOF "Applications_LatestEnvironmentExecutions"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Applications_LatestEnvironmentExecutions"
     WHERE (applicationId IS NULL OR "Application_Id" = applicationId)
       AND "Application_Id" IN (SELECT "__Applications_InGroup"(applicationGroupId))
     ORDER BY "Application_Name", "Environment_Id";
$$;

-- For each application, pipeline and stage reached, the latest build there.
CREATE OR REPLACE FUNCTION "Applications_GetLatestPipelineBuilds"(applicationGroupId INT)
RETURNS SETOF "Builds_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM (
        SELECT DISTINCT ON (b."Application_Id", b."Pipeline_Name", b."Furthest_PipelineStage_Name") b.*
          FROM "Builds_Extended" b
         WHERE b."Application_Id" IN (SELECT "__Applications_InGroup"(applicationGroupId))
         ORDER BY b."Application_Id", b."Pipeline_Name", b."Furthest_PipelineStage_Name", b."Build_Id" DESC) latest
     ORDER BY "Application_Id", "Build_Id" DESC;
$$;

-- Deployables

CREATE OR REPLACE FUNCTION "Applications_GetDeployable"(deployableId INT)
RETURNS SETOF "Deployables_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Deployables_Extended" WHERE "Deployable_Id" = deployableId;
$$;

CREATE OR REPLACE FUNCTION "Applications_GetDeployables"(applicationId INT)
RETURNS SETOF "Deployables_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Deployables_Extended"
     WHERE applicationId IS NULL OR "Application_Id" = applicationId
     ORDER BY "Application_Name", "Deployable_Name";
$$;

CREATE OR REPLACE FUNCTION "Applications_GetImportedDeployables"(applicationId INT)
RETURNS SETOF "DeployablesImported_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "DeployablesImported_Extended"
     WHERE "Application_Id" = applicationId
     ORDER BY "ImportedFrom_Application_Name", "Deployable_Name";
$$;

CREATE OR REPLACE FUNCTION "Applications_GetDeployableDependencies"(applicationId INT, deployableId INT)
RETURNS SETOF "DeployableDependencies"
LANGUAGE sql STABLE
AS $$
    SELECT dd.* FROM "DeployableDependencies" dd
      JOIN "Deployables" d ON d."Deployable_Id" = dd."Deployable_Id"
     WHERE d."Application_Id" = applicationId
       AND (deployableId IS NULL OR dd."Deployable_Id" = deployableId);
$$;

-- A new deployable when no original id is given, else a rename; a duplicate name within the
-- application fails on the unique key.
CREATE OR REPLACE FUNCTION "Applications_CreateOrUpdateDeployable"(applicationId INT, deployableName VARCHAR, originalDeployableId INT)
RETURNS INT
LANGUAGE plpgsql
AS $$
DECLARE
    id INT;
BEGIN
    IF originalDeployableId IS NULL THEN
        INSERT INTO "Deployables" ("Application_Id", "Deployable_Name") VALUES (applicationId, deployableName)
        RETURNING "Deployable_Id" INTO id;
    ELSE
        UPDATE "Deployables" SET "Deployable_Name" = deployableName
         WHERE "Deployable_Id" = originalDeployableId
        RETURNING "Deployable_Id" INTO id;
    END IF;
    RETURN id;
END;
$$;

-- The dependencies become exactly the comma-separated ids given.
CREATE OR REPLACE PROCEDURE "Applications_SetDeployableDependencies"(deployableId INT, dependsOnDeployableIdsCsv TEXT)
LANGUAGE sql
AS $$
    DELETE FROM "DeployableDependencies" WHERE "Deployable_Id" = deployableId;
    INSERT INTO "DeployableDependencies" ("Deployable_Id", "DependsOn_Deployable_Id")
    SELECT DISTINCT deployableId, btrim(s)::INT
      FROM unnest(string_to_array(COALESCE(dependsOnDeployableIdsCsv, ''), ',')) s
     WHERE btrim(s) <> '' AND btrim(s)::INT <> deployableId;
$$;

CREATE OR REPLACE PROCEDURE "Applications_AddImportedDeployable"(deployableId INT, applicationId INT)
LANGUAGE sql
AS $$
    INSERT INTO "ApplicationImportedDeployables" ("Application_Id", "Deployable_Id")
    VALUES (applicationId, deployableId)
    ON CONFLICT DO NOTHING;
$$;

CREATE OR REPLACE PROCEDURE "Applications_DeleteImportedDeployable"(deployableId INT, applicationId INT)
LANGUAGE sql
AS $$
    DELETE FROM "ApplicationImportedDeployables" WHERE "Application_Id" = applicationId AND "Deployable_Id" = deployableId;
$$;

-- The deployable goes with its dependencies, imports, release inclusions and variables. Its change
-- scripts (those grouped under its name) are deleted, or else moved to the group given; its
-- configuration files and artifacts are deleted when asked, or else kept without it.
CREATE OR REPLACE PROCEDURE "Applications_PurgeDeployableData"(deployableId INT, includeChangeScripts BOOLEAN, includeConfigurationFiles BOOLEAN, includeArtifacts BOOLEAN, changeScriptGroupName VARCHAR)
LANGUAGE plpgsql
AS $$
DECLARE
    appId INT;
    deployableName VARCHAR;
BEGIN
    SELECT "Application_Id", "Deployable_Name" INTO appId, deployableName FROM "Deployables" WHERE "Deployable_Id" = deployableId;
    IF includeChangeScripts THEN
        DELETE FROM "DatabaseChangeScripts" WHERE "Application_Id" = appId AND "Group_Name" = deployableName;
    ELSE
        UPDATE "DatabaseChangeScripts" SET "Group_Name" = NULLIF(changeScriptGroupName, '')
         WHERE "Application_Id" = appId AND "Group_Name" = deployableName;
    END IF;
    IF includeConfigurationFiles THEN
        DELETE FROM "ConfigurationFiles" WHERE "Deployable_Id" = deployableId;
    END IF;
    IF includeArtifacts THEN
        DELETE FROM "BuildArtifacts" WHERE "Deployable_Id" = deployableId;
    END IF;
    DELETE FROM "Deployables" WHERE "Deployable_Id" = deployableId;
END;
$$;
