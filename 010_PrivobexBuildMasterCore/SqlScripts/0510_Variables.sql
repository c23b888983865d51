-- Configuration variables (scoped to environments, roles, servers, application groups,
-- applications, deployables, or global), build, release and deployment variables, and variable
-- value renderers.

CREATE OR REPLACE FUNCTION "Variables_GetVariables"()
RETURNS SETOF "Variables"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Variables" ORDER BY "Variable_Name", "Variable_Id";
$$;

CREATE OR REPLACE FUNCTION "Variables_GetVariable"(variableId INT)
RETURNS SETOF "Variables"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Variables" WHERE "Variable_Id" = variableId;
$$;

-- The variables of exactly this scope: a null id means the variable has no such scope, so five
-- nulls give the global variables.
CREATE OR REPLACE FUNCTION "Variables_GetVariablesForScope"(environmentId INT, serverRoleId INT, serverId INT, applicationGroupId INT, applicationId INT, deployableId INT)
RETURNS SETOF "Variables"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Variables"
     WHERE "Environment_Id" IS NOT DISTINCT FROM environmentId
       AND "ServerRole_Id" IS NOT DISTINCT FROM serverRoleId
       AND "Server_Id" IS NOT DISTINCT FROM serverId
       AND "ApplicationGroup_Id" IS NOT DISTINCT FROM applicationGroupId
       AND "Application_Id" IS NOT DISTINCT FROM applicationId
       AND "Deployable_Id" IS NOT DISTINCT FROM deployableId
     ORDER BY "Variable_Name";
$$;

-- Updates the variable with the id given, or else the one of that name (any case) in that scope,
-- or else creates it; returns its id. A null type is S; a null sensitive or evaluate indicator
-- keeps the stored one (N for a new variable).
CREATE OR REPLACE FUNCTION "Variables_CreateOrUpdateVariable"(variableName VARCHAR, valueTypeCode VARCHAR, variableValue BYTEA,
    environmentId INT, serverRoleId INT, serverId INT, applicationGroupId INT, applicationId INT,
    sensitiveIndicator VARCHAR, evaluateIndicator VARCHAR, variableId INT, deployableId INT)
RETURNS INT
LANGUAGE plpgsql
AS $$
BEGIN
    IF variableId IS NULL THEN
        SELECT "Variable_Id" INTO variableId
          FROM "Variables"
         WHERE lower("Variable_Name") = lower(variableName)
           AND "Environment_Id" IS NOT DISTINCT FROM environmentId
           AND "ServerRole_Id" IS NOT DISTINCT FROM serverRoleId
           AND "Server_Id" IS NOT DISTINCT FROM serverId
           AND "ApplicationGroup_Id" IS NOT DISTINCT FROM applicationGroupId
           AND "Application_Id" IS NOT DISTINCT FROM applicationId
           AND "Deployable_Id" IS NOT DISTINCT FROM deployableId;
    END IF;

    IF variableId IS NULL THEN
        INSERT INTO "Variables" ("Variable_Name", "ValueType_Code", "Variable_Value", "Environment_Id", "ServerRole_Id", "Server_Id",
                                 "ApplicationGroup_Id", "Application_Id", "Deployable_Id", "Sensitive_Indicator", "EvaluateVariables_Indicator")
        VALUES (variableName, COALESCE(valueTypeCode, 'S'), variableValue, environmentId, serverRoleId, serverId,
                applicationGroupId, applicationId, deployableId, COALESCE(sensitiveIndicator, 'N'), COALESCE(evaluateIndicator, 'N'))
        RETURNING "Variable_Id" INTO variableId;
    ELSE
        UPDATE "Variables"
           SET "Variable_Name" = variableName, "ValueType_Code" = COALESCE(valueTypeCode, 'S'), "Variable_Value" = variableValue,
               "Environment_Id" = environmentId, "ServerRole_Id" = serverRoleId, "Server_Id" = serverId,
               "ApplicationGroup_Id" = applicationGroupId, "Application_Id" = applicationId, "Deployable_Id" = deployableId,
               "Sensitive_Indicator" = COALESCE(sensitiveIndicator, "Sensitive_Indicator"),
               "EvaluateVariables_Indicator" = COALESCE(evaluateIndicator, "EvaluateVariables_Indicator")
         WHERE "Variable_Id" = variableId;
        IF NOT FOUND THEN
            RAISE EXCEPTION 'Variable % not found.', variableId;
        END IF;
    END IF;
    RETURN variableId;
END;
$$;

CREATE OR REPLACE PROCEDURE "Variables_DeleteVariable"(variableId INT)
LANGUAGE sql
AS $$
    DELETE FROM "Variables" WHERE "Variable_Id" = variableId;
$$;

-- Build variables

CREATE OR REPLACE FUNCTION "Variables_GetBuildVariables"(buildId INT)
RETURNS SETOF "BuildVariables"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "BuildVariables" WHERE "Build_Id" = buildId ORDER BY "Variable_Name";
$$;

CREATE OR REPLACE PROCEDURE "Variables_CreateOrUpdateBuildVariable"(buildId INT, variableName VARCHAR, valueTypeCode VARCHAR, variableValue BYTEA,
    sensitiveIndicator VARCHAR, evaluateIndicator VARCHAR)
LANGUAGE sql
AS $$
    INSERT INTO "BuildVariables" ("Build_Id", "Variable_Name", "ValueType_Code", "Variable_Value", "Sensitive_Indicator", "EvaluateVariables_Indicator")
    VALUES (buildId, variableName, COALESCE(valueTypeCode, 'S'), variableValue, COALESCE(sensitiveIndicator, 'N'), COALESCE(evaluateIndicator, 'N'))
    ON CONFLICT ("Build_Id", "Variable_Name") DO UPDATE
       SET "ValueType_Code" = EXCLUDED."ValueType_Code", "Variable_Value" = EXCLUDED."Variable_Value",
           "Sensitive_Indicator" = EXCLUDED."Sensitive_Indicator", "EvaluateVariables_Indicator" = EXCLUDED."EvaluateVariables_Indicator";
$$;

CREATE OR REPLACE PROCEDURE "Variables_DeleteBuildVariable"(buildId INT, variableName VARCHAR)
LANGUAGE sql
AS $$
    DELETE FROM "BuildVariables" WHERE "Build_Id" = buildId AND "Variable_Name" = variableName;
$$;

-- Release variables

CREATE OR REPLACE FUNCTION "Variables_GetReleaseVariables"(releaseId INT)
RETURNS SETOF "ReleaseVariables"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "ReleaseVariables" WHERE "Release_Id" = releaseId ORDER BY "Variable_Name";
$$;

CREATE OR REPLACE PROCEDURE "Variables_CreateOrUpdateReleaseVariable"(releaseId INT, variableName VARCHAR, valueTypeCode VARCHAR, variableValue BYTEA,
    sensitiveIndicator VARCHAR, evaluateIndicator VARCHAR)
LANGUAGE sql
AS $$
    INSERT INTO "ReleaseVariables" ("Release_Id", "Variable_Name", "ValueType_Code", "Variable_Value", "Sensitive_Indicator", "EvaluateVariables_Indicator")
    VALUES (releaseId, variableName, COALESCE(valueTypeCode, 'S'), variableValue, COALESCE(sensitiveIndicator, 'N'), COALESCE(evaluateIndicator, 'N'))
    ON CONFLICT ("Release_Id", "Variable_Name") DO UPDATE
       SET "ValueType_Code" = EXCLUDED."ValueType_Code", "Variable_Value" = EXCLUDED."Variable_Value",
           "Sensitive_Indicator" = EXCLUDED."Sensitive_Indicator", "EvaluateVariables_Indicator" = EXCLUDED."EvaluateVariables_Indicator";
$$;

CREATE OR REPLACE PROCEDURE "Variables_DeleteReleaseVariable"(releaseId INT, variableName VARCHAR)
LANGUAGE sql
AS $$
    DELETE FROM "ReleaseVariables" WHERE "Release_Id" = releaseId AND "Variable_Name" = variableName;
$$;

-- Deployment variables (those an execution was started with)

CREATE OR REPLACE FUNCTION "Variables_GetDeploymentVariables"(executionId INT)
RETURNS SETOF "DeploymentVariables"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "DeploymentVariables" WHERE "Execution_Id" = executionId ORDER BY "Variable_Name";
$$;

CREATE OR REPLACE PROCEDURE "Variables_CreateDeploymentVariable"(executionId INT, variableName VARCHAR, valueTypeCode VARCHAR, variableValue BYTEA,
    sensitiveIndicator VARCHAR, evaluateIndicator VARCHAR)
LANGUAGE sql
AS $$
    INSERT INTO "DeploymentVariables" ("Execution_Id", "Variable_Name", "ValueType_Code", "Variable_Value", "Sensitive_Indicator", "EvaluateVariables_Indicator")
    VALUES (executionId, variableName, COALESCE(valueTypeCode, 'S'), variableValue, COALESCE(sensitiveIndicator, 'N'), COALESCE(evaluateIndicator, 'N'));
$$;

-- Variable value renderers

CREATE OR REPLACE FUNCTION "VariableValueRenderers_GetVariableValueRenderers"()
RETURNS SETOF "VariableValueRenderers_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "VariableValueRenderers_Extended" ORDER BY "Variable_Name", "VariableValueRenderer_Id";
$$;

CREATE OR REPLACE FUNCTION "VariableValueRenderers_GetVariableValueRenderer"(variableValueRendererId INT)
RETURNS SETOF "VariableValueRenderers_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "VariableValueRenderers_Extended" WHERE "VariableValueRenderer_Id" = variableValueRendererId;
$$;

-- Creates (no id) or updates a renderer.
CREATE OR REPLACE PROCEDURE "VariableValueRenderers_CreateOrUpdateVariableValueRenderer"(variableValueRendererId INT, variableName VARCHAR, renderText TEXT,
    applicationId INT, applicationGroupId INT)
LANGUAGE plpgsql
AS $$
BEGIN
    IF variableValueRendererId IS NULL THEN
        INSERT INTO "VariableValueRenderers" ("Variable_Name", "Render_Text", "Application_Id", "ApplicationGroup_Id")
        VALUES (variableName, renderText, applicationId, applicationGroupId);
    ELSE
        UPDATE "VariableValueRenderers"
           SET "Variable_Name" = variableName, "Render_Text" = renderText, "Application_Id" = applicationId, "ApplicationGroup_Id" = applicationGroupId
         WHERE "VariableValueRenderer_Id" = variableValueRendererId;
    END IF;
END;
$$;
