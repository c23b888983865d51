-- Credentials: named secrets of an application or global, optionally tied to an environment.
-- A name is unique within its application (or among global ones).

CREATE OR REPLACE FUNCTION "Credentials_GetCredential"(credentialId INT)
RETURNS SETOF "Credentials_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Credentials_Extended" WHERE "Credential_Id" = credentialId;
$$;

-- The application's own credential of that name before a global one.
CREATE OR REPLACE FUNCTION "Credentials_GetCredentialByName"(credentialName VARCHAR, applicationId INT, environmentId INT)
RETURNS SETOF "Credentials_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Credentials_Extended"
     WHERE "Credential_Name" = credentialName
       AND ("Application_Id" IS NULL OR "Application_Id" = applicationId)
       AND (environmentId IS NULL OR "Environment_Id" IS NULL OR "Environment_Id" = environmentId)
     ORDER BY "Application_Id" IS NULL
     LIMIT 1;
$$;

CREATE OR REPLACE FUNCTION "Credentials_GetCredentials"()
RETURNS SETOF "Credentials_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Credentials_Extended" ORDER BY "Credential_Name", "Application_Name" NULLS FIRST;
$$;

-- A new credential when no id is given, and its id; a duplicate name fails on the unique index.
-- Comments that aren't given are kept.
CREATE OR REPLACE FUNCTION "Credentials_CreateOrUpdateCredential"(credentialName VARCHAR, environmentId INT, applicationId INT, credentialType VARCHAR, configurationXml TEXT, allowFunctionAccess VARCHAR, credentialId INT, comments TEXT)
RETURNS INT
LANGUAGE plpgsql
AS $$
DECLARE
    id INT := credentialId;
BEGIN
    IF id IS NULL THEN
        INSERT INTO "Credentials" ("Credential_Name", "Environment_Id", "Application_Id", "LegacyResourceCredentialType_Name", "Configuration_Xml", "AllowFunctionAccess_Indicator", "Comments_Text")
        VALUES (credentialName, environmentId, applicationId, credentialType, configurationXml, COALESCE(allowFunctionAccess, 'N'), comments)
        RETURNING "Credential_Id" INTO id;
    ELSE
        UPDATE "Credentials"
           SET "Credential_Name" = credentialName,
               "Environment_Id" = environmentId,
               "Application_Id" = applicationId,
               "LegacyResourceCredentialType_Name" = COALESCE(credentialType, "LegacyResourceCredentialType_Name"),
               "Configuration_Xml" = configurationXml,
               "AllowFunctionAccess_Indicator" = COALESCE(allowFunctionAccess, "AllowFunctionAccess_Indicator"),
               "Comments_Text" = COALESCE(comments, "Comments_Text")
         WHERE "Credential_Id" = id;
    END IF;
    RETURN id;
END;
$$;

CREATE OR REPLACE PROCEDURE "Credentials_DeleteCredential"(credentialId INT)
LANGUAGE sql
AS $$
    DELETE FROM "Credentials" WHERE "Credential_Id" = credentialId;
$$;
