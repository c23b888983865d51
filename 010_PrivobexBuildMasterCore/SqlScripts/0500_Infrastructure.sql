-- Environments, servers, server roles, the infrastructure snapshot, agent connections and
-- image-based services.

-- The status line a container scan reads from Docker ("Up 3 hours"), kept beside its state.
ALTER TABLE "ServerContainers" ADD COLUMN IF NOT EXISTS "Status_Text" TEXT NULL;

-- The distinct ids of a comma-separated list ("3,7"); blanks are skipped.
CREATE OR REPLACE FUNCTION "__Infrastructure_Ids"(idsCsv TEXT)
RETURNS SETOF INT
LANGUAGE sql IMMUTABLE
AS $$
    SELECT DISTINCT trim(x)::INT FROM unnest(string_to_array(idsCsv, ',')) x WHERE trim(x) <> '';
$$;

-- Environments

CREATE OR REPLACE FUNCTION "Environments_GetEnvironments"()
RETURNS SETOF "Environments_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Environments_Extended" ORDER BY "Display_Sequence" NULLS LAST, "Environment_Name";
$$;

-- The environment (one row, or none) and its servers.
CREATE OR REPLACE FUNCTION "Environments_GetEnvironment"(environmentId INT)
RETURNS SETOF refcursor
LANGUAGE plpgsql
AS $$
DECLARE
    environments refcursor;
    servers refcursor;
BEGIN
    OPEN environments FOR SELECT * FROM "Environments_Extended" WHERE "Environment_Id" = environmentId;
    RETURN NEXT environments;
    OPEN servers FOR
        SELECT s.* FROM "Servers" s JOIN "EnvironmentServers" es ON es."Server_Id" = s."Server_Id"
         WHERE es."Environment_Id" = environmentId AND s."Deleted_Indicator" = 'N'
         ORDER BY s."Server_Name";
    RETURN NEXT servers;
END;
$$;

-- Every environment, which servers are in which, and (unless includeServers is N) the servers.
CREATE OR REPLACE FUNCTION "Environments_GetEnvironmentsAndServers"(includeServers VARCHAR)
RETURNS SETOF refcursor
LANGUAGE plpgsql
AS $$
DECLARE
    environments refcursor;
    environmentServers refcursor;
    servers refcursor;
BEGIN
    OPEN environments FOR SELECT * FROM "Environments_Extended" ORDER BY "Display_Sequence" NULLS LAST, "Environment_Name";
    RETURN NEXT environments;
    OPEN environmentServers FOR SELECT * FROM "EnvironmentServers_Extended" ORDER BY "Environment_Id", "Server_Name";
    RETURN NEXT environmentServers;
    OPEN servers FOR
        SELECT * FROM "Servers" WHERE "Deleted_Indicator" = 'N' AND includeServers IS DISTINCT FROM 'N' ORDER BY "Server_Name";
    RETURN NEXT servers;
END;
$$;

-- Creates (no id) or updates an environment and returns its id. On update a null name or
-- sequence keeps the stored one; the parent is set as given unless neither name nor sequence is
-- (a call that only changes which servers are in it). A non-null server id list replaces the
-- environment's servers. A duplicate name fails on the unique key.
CREATE OR REPLACE FUNCTION "Environments_CreateOrUpdateEnvironment"(environmentName VARCHAR, serverIdsCsv TEXT, parentEnvironmentId INT, environmentSequence INT, environmentId INT)
RETURNS INT
LANGUAGE plpgsql
AS $$
BEGIN
    IF environmentId = parentEnvironmentId THEN
        RAISE EXCEPTION 'Environment cannot be its own parent.';
    END IF;
    IF environmentId IS NULL THEN
        INSERT INTO "Environments" ("Environment_Name", "Parent_Environment_Id", "Display_Sequence")
        VALUES (environmentName, parentEnvironmentId, COALESCE(environmentSequence, (SELECT COALESCE(MAX("Display_Sequence"), 0) + 1 FROM "Environments")))
        RETURNING "Environment_Id" INTO environmentId;
    ELSE
        UPDATE "Environments"
           SET "Environment_Name" = COALESCE(environmentName, "Environment_Name"),
               "Parent_Environment_Id" = CASE WHEN environmentName IS NULL AND environmentSequence IS NULL THEN "Parent_Environment_Id" ELSE parentEnvironmentId END,
               "Display_Sequence" = COALESCE(environmentSequence, "Display_Sequence")
         WHERE "Environment_Id" = environmentId;
        IF NOT FOUND THEN
            RAISE EXCEPTION 'Environment % not found.', environmentId;
        END IF;
    END IF;

    IF serverIdsCsv IS NOT NULL THEN
        DELETE FROM "EnvironmentServers"
         WHERE "Environment_Id" = environmentId AND "Server_Id" NOT IN (SELECT "__Infrastructure_Ids"(serverIdsCsv));
        INSERT INTO "EnvironmentServers" ("Environment_Id", "Server_Id")
        SELECT environmentId, id FROM "__Infrastructure_Ids"(serverIdsCsv) id
        ON CONFLICT DO NOTHING;
    END IF;
    RETURN environmentId;
END;
$$;

-- Deletes the environment with its server memberships and variables; its child environments move
-- up to its parent, and rafts tied to it are no longer tied to an environment.
CREATE OR REPLACE PROCEDURE "Environments_DeleteEnvironment"(environmentId INT)
LANGUAGE sql
AS $$
    UPDATE "Environments"
       SET "Parent_Environment_Id" = (SELECT "Parent_Environment_Id" FROM "Environments" WHERE "Environment_Id" = environmentId)
     WHERE "Parent_Environment_Id" = environmentId;
    UPDATE "Rafts" SET "Environment_Id" = NULL WHERE "Environment_Id" = environmentId;
    DELETE FROM "Environments" WHERE "Environment_Id" = environmentId;
$$;

-- Servers

-- Deleted servers only when includeDeleted is Y; active or inactive ones only when isEnabled
-- says so; servers in (Y) or out of (N) the error status only when isException says so.
CREATE OR REPLACE FUNCTION "Servers_GetServers"(includeDeleted VARCHAR, isEnabled VARCHAR, isException VARCHAR)
RETURNS SETOF "Servers"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Servers"
     WHERE (includeDeleted = 'Y' OR "Deleted_Indicator" = 'N')
       AND (isEnabled IS NULL OR "Active_Indicator" = isEnabled)
       AND (isException IS NULL OR (COALESCE("ServerStatus_Code", '') = 'ERROR') = (isException = 'Y'))
     ORDER BY "Server_Name";
$$;

-- The server (one row, or none), its environments and its roles.
CREATE OR REPLACE FUNCTION "Servers_GetServer"(serverId INT)
RETURNS SETOF refcursor
LANGUAGE plpgsql
AS $$
DECLARE
    servers refcursor;
    environments refcursor;
    roles refcursor;
BEGIN
    OPEN servers FOR SELECT * FROM "Servers" WHERE "Server_Id" = serverId;
    RETURN NEXT servers;
    OPEN environments FOR
        SELECT e.* FROM "Environments_Extended" e JOIN "EnvironmentServers" es ON es."Environment_Id" = e."Environment_Id"
         WHERE es."Server_Id" = serverId
         ORDER BY e."Display_Sequence" NULLS LAST, e."Environment_Name";
    RETURN NEXT environments;
    OPEN roles FOR
        SELECT r.* FROM "ServerRoles_Extended" r JOIN "ServerRoleServers" rs ON rs."ServerRole_Id" = r."ServerRole_Id"
         WHERE rs."Server_Id" = serverId
         ORDER BY r."ServerRole_Name";
    RETURN NEXT roles;
END;
$$;

-- By name, in any case.
CREATE OR REPLACE FUNCTION "Servers_GetServerByName"(serverName VARCHAR)
RETURNS SETOF "Servers"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Servers" WHERE lower("Server_Name") = lower(serverName) ORDER BY "Server_Name" = serverName DESC LIMIT 1;
$$;

-- The servers in the role and in the environment; a null role or environment filters nothing.
CREATE OR REPLACE FUNCTION "Servers_SearchServers"(serverRoleId INT, environmentId INT)
RETURNS SETOF "Servers"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Servers" s
     WHERE s."Deleted_Indicator" = 'N'
       AND (serverRoleId IS NULL OR EXISTS (SELECT 1 FROM "ServerRoleServers" rs WHERE rs."Server_Id" = s."Server_Id" AND rs."ServerRole_Id" = serverRoleId))
       AND (environmentId IS NULL OR EXISTS (SELECT 1 FROM "EnvironmentServers" es WHERE es."Server_Id" = s."Server_Id" AND es."Environment_Id" = environmentId))
     ORDER BY s."Server_Name";
$$;

-- Creates (no id) or updates a server and returns its id. On update a null argument keeps what is
-- stored; a non-null environment or role id list replaces the server's environments or roles. A
-- duplicate name fails on the unique key.
CREATE OR REPLACE FUNCTION "Servers_CreateOrUpdateServer"(serverName VARCHAR, agentConfiguration TEXT, activeIndicator VARCHAR, restrictedIndicator VARCHAR,
    environmentIdsCsv TEXT, serverRoleIdsCsv TEXT, logServerErrorsIndicator VARCHAR, serverId INT)
RETURNS INT
LANGUAGE plpgsql
AS $$
BEGIN
    IF serverId IS NULL THEN
        INSERT INTO "Servers" ("Server_Name", "Agent_Configuration", "Active_Indicator", "Restricted_Indicator", "LogServerErrors_Indicator")
        VALUES (serverName, agentConfiguration, COALESCE(activeIndicator, 'Y'), COALESCE(restrictedIndicator, 'N'), COALESCE(logServerErrorsIndicator, 'Y'))
        RETURNING "Server_Id" INTO serverId;
    ELSE
        UPDATE "Servers"
           SET "Server_Name" = COALESCE(serverName, "Server_Name"),
               "Agent_Configuration" = COALESCE(agentConfiguration, "Agent_Configuration"),
               "Active_Indicator" = COALESCE(activeIndicator, "Active_Indicator"),
               "Restricted_Indicator" = COALESCE(restrictedIndicator, "Restricted_Indicator"),
               "LogServerErrors_Indicator" = COALESCE(logServerErrorsIndicator, "LogServerErrors_Indicator")
         WHERE "Server_Id" = serverId;
        IF NOT FOUND THEN
            RAISE EXCEPTION 'Server % not found.', serverId;
        END IF;
    END IF;

    IF environmentIdsCsv IS NOT NULL THEN
        DELETE FROM "EnvironmentServers"
         WHERE "Server_Id" = serverId AND "Environment_Id" NOT IN (SELECT "__Infrastructure_Ids"(environmentIdsCsv));
        INSERT INTO "EnvironmentServers" ("Environment_Id", "Server_Id")
        SELECT id, serverId FROM "__Infrastructure_Ids"(environmentIdsCsv) id
        ON CONFLICT DO NOTHING;
    END IF;
    IF serverRoleIdsCsv IS NOT NULL THEN
        DELETE FROM "ServerRoleServers"
         WHERE "Server_Id" = serverId AND "ServerRole_Id" NOT IN (SELECT "__Infrastructure_Ids"(serverRoleIdsCsv));
        INSERT INTO "ServerRoleServers" ("ServerRole_Id", "Server_Id")
        SELECT id, serverId FROM "__Infrastructure_Ids"(serverRoleIdsCsv) id
        ON CONFLICT DO NOTHING;
    END IF;
    RETURN serverId;
END;
$$;

-- Removes the server with its memberships, variables, containers and log messages.
CREATE OR REPLACE PROCEDURE "Servers_DeleteServer"(serverId INT)
LANGUAGE sql
AS $$
    DELETE FROM "Servers" WHERE "Server_Id" = serverId;
$$;

-- What the server checker found: the status now, and the agent version and server information
-- when it has them (null keeps the stored ones).
CREATE OR REPLACE PROCEDURE "Servers_UpdateServerStatus"(serverId INT, statusCode VARCHAR, agentVersion VARCHAR, serverInformationXml TEXT)
LANGUAGE sql
AS $$
    UPDATE "Servers"
       SET "ServerStatus_Code" = statusCode,
           "ServerStatus_Date" = timezone('UTC', now()),
           "Agent_Version" = COALESCE(agentVersion, "Agent_Version"),
           "ServerInformation_Xml" = COALESCE(serverInformationXml, "ServerInformation_Xml")
     WHERE "Server_Id" = serverId;
$$;

-- The server's latest log messages, newest first.
CREATE OR REPLACE FUNCTION "Servers_GetServerLogs"(serverId INT, maxCount INT)
RETURNS SETOF "LogMessages_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "LogMessages_Extended" WHERE "Server_Id" = serverId ORDER BY "Logged_Date" DESC, "LogMessage_Id" DESC LIMIT maxCount;
$$;

CREATE OR REPLACE FUNCTION "Servers_GetContainers"(serverId INT)
RETURNS SETOF "ServerContainers"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "ServerContainers" WHERE "Server_Id" = serverId ORDER BY "Container_Name";
$$;

-- The containers running an image, with the name of the server they run on.
CREATE OR REPLACE FUNCTION "Servers_GetContainersByDigest"(imageDigest VARCHAR)
RETURNS TABLE ("Server_Id" INT, "Server_Name" VARCHAR, "Container_Name" VARCHAR, "Image_Name" TEXT, "Image_Digest" VARCHAR, "State_Name" VARCHAR, "Status_Text" TEXT, "Created_Date" TIMESTAMP, "Recorded_Date" TIMESTAMP)
LANGUAGE sql STABLE
AS $$
    SELECT c."Server_Id", s."Server_Name", c."Container_Name", c."Image_Name", c."Image_Digest", c."State_Name", c."Status_Text", c."Created_Date", c."Recorded_Date"
      FROM "ServerContainers" c JOIN "Servers" s ON s."Server_Id" = c."Server_Id"
     WHERE c."Image_Digest" = imageDigest
     ORDER BY s."Server_Name", c."Container_Name";
$$;

-- Replaces the server's recorded containers with those of a scan, given as a JSON array of
-- {Container_Name, Image_Name, Image_Digest, State_Name, Status_Text, Created_Date}.
CREATE OR REPLACE PROCEDURE "Servers_RecordRunningContainers"(serverId INT, containersJson TEXT)
LANGUAGE sql
AS $$
    DELETE FROM "ServerContainers" WHERE "Server_Id" = serverId;
    INSERT INTO "ServerContainers" ("Server_Id", "Container_Name", "Image_Name", "Image_Digest", "State_Name", "Status_Text", "Created_Date", "Recorded_Date")
    SELECT DISTINCT ON (c."Container_Name") serverId, c."Container_Name", c."Image_Name", c."Image_Digest", c."State_Name", c."Status_Text", c."Created_Date", timezone('UTC', now())
      FROM jsonb_to_recordset(COALESCE(containersJson, '[]')::JSONB)
        AS c("Container_Name" VARCHAR, "Image_Name" TEXT, "Image_Digest" VARCHAR, "State_Name" VARCHAR, "Status_Text" TEXT, "Created_Date" TIMESTAMP)
     WHERE c."Container_Name" IS NOT NULL;
$$;

-- Server roles

CREATE OR REPLACE FUNCTION "ServerRoles_GetServerRoles"()
RETURNS SETOF "ServerRoles_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "ServerRoles_Extended" ORDER BY "ServerRole_Name";
$$;

CREATE OR REPLACE FUNCTION "ServerRoles_GetServerRole"(serverRoleId INT)
RETURNS SETOF "ServerRoles_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "ServerRoles_Extended" WHERE "ServerRole_Id" = serverRoleId;
$$;

-- The roles that have a server in the environment; every role for a null environment.
CREATE OR REPLACE FUNCTION "ServerRoles_SearchServerRoles"(environmentId INT)
RETURNS SETOF "ServerRoles_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "ServerRoles_Extended" r
     WHERE environmentId IS NULL
        OR EXISTS (SELECT 1 FROM "ServerRolesEnvironments_Merged" m WHERE m."ServerRole_Id" = r."ServerRole_Id" AND m."Environment_Id" = environmentId)
     ORDER BY r."ServerRole_Name";
$$;

-- Which environments each role's servers are in; a null environment or role filters nothing.
CREATE OR REPLACE FUNCTION "ServerRoles_GetServerRolesEnvironments"(environmentId INT, serverRoleId INT)
RETURNS SETOF "ServerRolesEnvironments_Merged"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "ServerRolesEnvironments_Merged"
     WHERE (environmentId IS NULL OR "Environment_Id" = environmentId)
       AND (serverRoleId IS NULL OR "ServerRole_Id" = serverRoleId)
     ORDER BY "ServerRole_Id", "Environment_Name";
$$;

CREATE OR REPLACE FUNCTION "ServerRoles_GetServerRoleServers"()
RETURNS SETOF "ServerRoleServers"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "ServerRoleServers" ORDER BY "ServerRole_Id", "Server_Id";
$$;

-- Creates (no id) or updates a role and returns its id; a null name keeps the stored one, a
-- non-null server id list replaces the role's servers. A duplicate name fails on the unique key.
CREATE OR REPLACE FUNCTION "ServerRoles_CreateOrUpdateServerRole"(serverRoleName VARCHAR, serverIdsCsv TEXT, serverRoleId INT)
RETURNS INT
LANGUAGE plpgsql
AS $$
BEGIN
    IF serverRoleId IS NULL THEN
        INSERT INTO "ServerRoles" ("ServerRole_Name") VALUES (serverRoleName) RETURNING "ServerRole_Id" INTO serverRoleId;
    ELSE
        UPDATE "ServerRoles" SET "ServerRole_Name" = COALESCE(serverRoleName, "ServerRole_Name") WHERE "ServerRole_Id" = serverRoleId;
        IF NOT FOUND THEN
            RAISE EXCEPTION 'Server role % not found.', serverRoleId;
        END IF;
    END IF;

    IF serverIdsCsv IS NOT NULL THEN
        DELETE FROM "ServerRoleServers"
         WHERE "ServerRole_Id" = serverRoleId AND "Server_Id" NOT IN (SELECT "__Infrastructure_Ids"(serverIdsCsv));
        INSERT INTO "ServerRoleServers" ("ServerRole_Id", "Server_Id")
        SELECT serverRoleId, id FROM "__Infrastructure_Ids"(serverIdsCsv) id
        ON CONFLICT DO NOTHING;
    END IF;
    RETURN serverRoleId;
END;
$$;

-- Removes the role with its server memberships and variables.
CREATE OR REPLACE PROCEDURE "ServerRoles_DeleteServerRole"(serverRoleId INT)
LANGUAGE sql
AS $$
    DELETE FROM "ServerRoles" WHERE "ServerRole_Id" = serverRoleId;
$$;

-- The whole infrastructure: environments, servers, roles, who is in what, and the variables
-- scoped to an environment, role or server alone.
CREATE OR REPLACE FUNCTION "Infrastructure_GetInfrastructure"()
RETURNS SETOF refcursor
LANGUAGE plpgsql
AS $$
DECLARE
    environments refcursor;
    servers refcursor;
    roles refcursor;
    environmentServers refcursor;
    roleServers refcursor;
    variables refcursor;
BEGIN
    OPEN environments FOR SELECT * FROM "Environments_Extended" ORDER BY "Environment_Name";
    RETURN NEXT environments;
    OPEN servers FOR SELECT * FROM "Servers" WHERE "Deleted_Indicator" = 'N' ORDER BY "Server_Name";
    RETURN NEXT servers;
    OPEN roles FOR SELECT * FROM "ServerRoles_Extended" ORDER BY "ServerRole_Name";
    RETURN NEXT roles;
    OPEN environmentServers FOR SELECT * FROM "EnvironmentServers_Extended" ORDER BY "Server_Name", "Environment_Name";
    RETURN NEXT environmentServers;
    OPEN roleServers FOR SELECT * FROM "ServerRoleServers" ORDER BY "Server_Id", "ServerRole_Id";
    RETURN NEXT roleServers;
    OPEN variables FOR
        SELECT * FROM "Variables"
         WHERE num_nonnulls("Environment_Id", "ServerRole_Id", "Server_Id") = 1
           AND num_nonnulls("ApplicationGroup_Id", "Application_Id", "Deployable_Id") = 0
         ORDER BY "Variable_Name";
    RETURN NEXT variables;
END;
$$;

-- Agent connections

CREATE OR REPLACE FUNCTION "AgentConnections_CreateConnection"(endPointText TEXT)
RETURNS INT
LANGUAGE sql
AS $$
    INSERT INTO "AgentConnections" ("EndPoint_Text", "Connected_Date", "ConnectionStatus_Code")
    VALUES (endPointText, timezone('UTC', now()), 'C')
    RETURNING "AgentConnection_Id";
$$;

CREATE OR REPLACE PROCEDURE "AgentConnections_UpdateConnection"(agentConnectionId INT, updatedDate TIMESTAMPTZ, connectionStatusCode VARCHAR, messageText TEXT)
LANGUAGE sql
AS $$
    UPDATE "AgentConnections"
       SET "Updated_Date" = updatedDate AT TIME ZONE 'UTC', "ConnectionStatus_Code" = connectionStatusCode, "Message_Text" = messageText
     WHERE "AgentConnection_Id" = agentConnectionId;
$$;

-- Marks every connection still open as disconnected (the listener starts anew).
CREATE OR REPLACE PROCEDURE "AgentConnections_DeactivateAll"()
LANGUAGE sql
AS $$
    UPDATE "AgentConnections" SET "ConnectionStatus_Code" = 'D', "Updated_Date" = timezone('UTC', now()) WHERE "ConnectionStatus_Code" = 'C';
$$;

-- Image-based services

-- Creates (no id) or updates the service; a duplicate name fails on the unique key.
CREATE OR REPLACE PROCEDURE "ImageBasedServices_CreateOrUpdateImageBasedService"(imageBasedServiceId INT, serviceName VARCHAR, repositoryName TEXT, tagFilter TEXT,
    credentialName VARCHAR, capabilitiesCsv TEXT)
LANGUAGE plpgsql
AS $$
BEGIN
    IF imageBasedServiceId IS NULL THEN
        INSERT INTO "ImageBasedServices" ("ImageBasedService_Name", "Repository_Name", "TagFilter_Text", "Credential_Name", "Capabilities_Csv")
        VALUES (serviceName, repositoryName, tagFilter, credentialName, capabilitiesCsv);
    ELSE
        UPDATE "ImageBasedServices"
           SET "ImageBasedService_Name" = serviceName, "Repository_Name" = repositoryName, "TagFilter_Text" = tagFilter,
               "Credential_Name" = credentialName, "Capabilities_Csv" = capabilitiesCsv
         WHERE "ImageBasedService_Id" = imageBasedServiceId;
    END IF;
END;
$$;

CREATE OR REPLACE PROCEDURE "ImageBasedServices_DeleteImageBasedService"(imageBasedServiceId INT)
LANGUAGE sql
AS $$
    DELETE FROM "ImageBasedServices" WHERE "ImageBasedService_Id" = imageBasedServiceId;
$$;

CREATE OR REPLACE FUNCTION "ImageBasedServices_GetImageBasedServices"()
RETURNS SETOF "ImageBasedServices"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "ImageBasedServices" ORDER BY "ImageBasedService_Name";
$$;
