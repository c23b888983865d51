-- Secure resources: named connections (repositories, CI servers, issue trackers, packages)
-- of an application or global. A name is unique within its application (or among global ones).

CREATE OR REPLACE FUNCTION "SecureResources_GetSecureResource"(secureResourceId INT)
RETURNS SETOF "SecureResources"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "SecureResources" WHERE "SecureResource_Id" = secureResourceId;
$$;

-- The application's own resource of that name before a global one; the type narrows it when given.
CREATE OR REPLACE FUNCTION "SecureResources_GetSecureResourceByName"(secureResourceName VARCHAR, applicationId INT, resourceType_Code VARCHAR)
RETURNS SETOF "SecureResources"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "SecureResources"
     WHERE "SecureResource_Name" = secureResourceName
       AND ("Application_Id" IS NULL OR "Application_Id" = applicationId)
       AND (resourceType_Code IS NULL OR "ResourceType_Code" = resourceType_Code)
     ORDER BY "Application_Id" IS NULL
     LIMIT 1;
$$;

-- Every resource, or those an application can use (its own and the global ones).
CREATE OR REPLACE FUNCTION "SecureResources_GetSecureResources"(applicationId INT)
RETURNS SETOF "SecureResources"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "SecureResources"
     WHERE applicationId IS NULL OR "Application_Id" IS NULL OR "Application_Id" = applicationId
     ORDER BY "SecureResource_Name", "Application_Id" NULLS FIRST;
$$;

-- A new resource when no id is given, and its id; a duplicate name fails on the unique index.
CREATE OR REPLACE FUNCTION "SecureResources_CreateOrUpdateSecureResource"(secureResourceName VARCHAR, description TEXT, applicationId INT, secureResourceType_Code VARCHAR, configuration_Xml TEXT, credentialName VARCHAR, secureResourceId INT)
RETURNS INT
LANGUAGE plpgsql
AS $$
DECLARE
    id INT := secureResourceId;
BEGIN
    IF id IS NULL THEN
        INSERT INTO "SecureResources" ("SecureResource_Name", "SecureResource_Description", "Application_Id", "ResourceType_Code", "Configuration_Xml", "Credential_Name")
        VALUES (secureResourceName, description, applicationId, NULLIF(secureResourceType_Code, ''), configuration_Xml, NULLIF(credentialName, ''))
        RETURNING "SecureResource_Id" INTO id;
    ELSE
        UPDATE "SecureResources"
           SET "SecureResource_Name" = secureResourceName,
               "SecureResource_Description" = description,
               "Application_Id" = applicationId,
               "ResourceType_Code" = NULLIF(secureResourceType_Code, ''),
               "Configuration_Xml" = configuration_Xml,
               "Credential_Name" = NULLIF(credentialName, '')
         WHERE "SecureResource_Id" = id;
    END IF;
    RETURN id;
END;
$$;

-- Its monitors, CI builds and remote repository records go with it.
CREATE OR REPLACE PROCEDURE "SecureResources_DeleteSecureResource"(secureResourceId INT)
LANGUAGE sql
AS $$
    DELETE FROM "SecureResources" WHERE "SecureResource_Id" = secureResourceId;
$$;
