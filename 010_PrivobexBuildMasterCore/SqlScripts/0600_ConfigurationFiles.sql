-- Configuration files: a file of an application, its instances (one per environment or
-- template) and the numbered versions of each instance's text.

-- The file, its instances, its version numbers and which instances each version changed.
-- The instances' latest text is left out only when includeText is 'N'; forUpdate 'Y' locks the
-- file's row for the caller's transaction.
CREATE OR REPLACE FUNCTION "ConfigurationFiles_GetConfigurationFile"(configurationFileId INT, includeText VARCHAR, forUpdate VARCHAR, includeInstances VARCHAR)
RETURNS SETOF REFCURSOR
LANGUAGE plpgsql
AS $$
DECLARE
    files REFCURSOR;
    instances REFCURSOR;
    versions REFCURSOR;
    modified REFCURSOR;
BEGIN
    IF forUpdate = 'Y' THEN
        PERFORM 1 FROM "ConfigurationFiles" WHERE "ConfigurationFile_Id" = configurationFileId FOR UPDATE;
    END IF;
    OPEN files FOR SELECT * FROM "ConfigurationFiles_Extended" WHERE "ConfigurationFile_Id" = configurationFileId;
    RETURN NEXT files;
    IF includeText = 'N' THEN
        OPEN instances FOR
            SELECT i."ConfigurationFile_Id", i."Application_Id", i."FilePath_Text", i."VariableReplacement_Code", i."Instance_Name",
                   i."ConfigType_Code", i."Environment_Id", i."Environment_Name", i."Template_Instance_Name", i."TransformType_Code",
                   i."EditorType_Code", i."Template_Indicator", i."RestrictEnvironment_Indicator", i."Active_Indicator",
                   i."LatestVersion_Version_Number", NULL::BYTEA AS "LatestVersion_File_Bytes", i."LatestVersion_VersionNotes_Text",
                   i."LatestVersion_CreatedOn_Date", i."LatestVersion_CreatedByUser_Name"
              FROM "ConfigurationFileInstances_Extended" i
             WHERE i."ConfigurationFile_Id" = configurationFileId AND COALESCE(includeInstances, 'Y') <> 'N'
             ORDER BY i."Template_Indicator" DESC, i."Instance_Name";
    ELSE
        OPEN instances FOR
            SELECT i.* FROM "ConfigurationFileInstances_Extended" i
             WHERE i."ConfigurationFile_Id" = configurationFileId AND COALESCE(includeInstances, 'Y') <> 'N'
             ORDER BY i."Template_Indicator" DESC, i."Instance_Name";
    END IF;
    RETURN NEXT instances;
    OPEN versions FOR SELECT * FROM "ConfigurationFileVersions_Combined" WHERE "ConfigurationFile_Id" = configurationFileId ORDER BY "Version_Number";
    RETURN NEXT versions;
    OPEN modified FOR SELECT * FROM "ConfigurationFileVersions_ModifiedInstances" WHERE "ConfigurationFile_Id" = configurationFileId ORDER BY "Version_Number", "Instance_Name";
    RETURN NEXT modified;
END;
$$;

-- (helper) the ids of the files that GetConfigurationFiles lists
CREATE OR REPLACE FUNCTION "__ConfigurationFiles_SelectIds"(applicationId INT, includeInactive VARCHAR, deployableId INT)
RETURNS SETOF INT
LANGUAGE sql STABLE
AS $$
    SELECT f."ConfigurationFile_Id" FROM "ConfigurationFiles" f
     WHERE (applicationId IS NULL OR f."Application_Id" = applicationId)
       AND (deployableId IS NULL OR f."Deployable_Id" = deployableId)
       AND (COALESCE(includeInactive, 'Y') <> 'N' OR f."Active_Indicator" = 'Y');
$$;

-- The application's files (every file when no application is given), inactive ones only when
-- includeInactive isn't 'N', with their instances and versions unless those are turned off.
CREATE OR REPLACE FUNCTION "ConfigurationFiles_GetConfigurationFiles"(applicationId INT, includeInactive VARCHAR, includeInstances VARCHAR, includeVersions VARCHAR, deployableId INT)
RETURNS SETOF REFCURSOR
LANGUAGE plpgsql
AS $$
DECLARE
    files REFCURSOR;
    instances REFCURSOR;
    versions REFCURSOR;
    modified REFCURSOR;
BEGIN
    OPEN files FOR
        SELECT f.* FROM "ConfigurationFiles_Extended" f
         WHERE f."ConfigurationFile_Id" IN (SELECT "__ConfigurationFiles_SelectIds"(applicationId, includeInactive, deployableId))
         ORDER BY COALESCE(f."ConfigurationFile_Name", f."FilePath_Text"), f."ConfigurationFile_Id";
    RETURN NEXT files;
    OPEN instances FOR
        SELECT i.* FROM "ConfigurationFileInstances_Extended" i
         WHERE COALESCE(includeInstances, 'Y') <> 'N'
           AND i."ConfigurationFile_Id" IN (SELECT "__ConfigurationFiles_SelectIds"(applicationId, includeInactive, deployableId))
         ORDER BY i."ConfigurationFile_Id", i."Instance_Name";
    RETURN NEXT instances;
    OPEN versions FOR
        SELECT v.* FROM "ConfigurationFileVersions_Combined" v
         WHERE COALESCE(includeVersions, 'Y') <> 'N'
           AND v."ConfigurationFile_Id" IN (SELECT "__ConfigurationFiles_SelectIds"(applicationId, includeInactive, deployableId))
         ORDER BY v."ConfigurationFile_Id", v."Version_Number";
    RETURN NEXT versions;
    OPEN modified FOR
        SELECT m.* FROM "ConfigurationFileVersions_ModifiedInstances" m
         WHERE COALESCE(includeVersions, 'Y') <> 'N'
           AND m."ConfigurationFile_Id" IN (SELECT "__ConfigurationFiles_SelectIds"(applicationId, includeInactive, deployableId))
         ORDER BY m."ConfigurationFile_Id", m."Version_Number", m."Instance_Name";
    RETURN NEXT modified;
END;
$$;

-- The instances of the application's files; activeOnly 'Y' keeps active instances of active files.
CREATE OR REPLACE FUNCTION "ConfigurationFiles_GetConfigurationFileInstances"(applicationId INT, activeOnly VARCHAR)
RETURNS SETOF "ConfigurationFileInstances_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT i.* FROM "ConfigurationFileInstances_Extended" i
      JOIN "ConfigurationFiles" f ON f."ConfigurationFile_Id" = i."ConfigurationFile_Id"
     WHERE i."Application_Id" = applicationId
       AND (COALESCE(activeOnly, 'N') <> 'Y' OR (i."Active_Indicator" = 'Y' AND f."Active_Indicator" = 'Y'))
     ORDER BY i."FilePath_Text", i."Instance_Name";
$$;

CREATE OR REPLACE FUNCTION "ConfigurationFiles_GetConfigurationFileVersion"(configurationFileId INT, instanceName VARCHAR, versionNumber INT)
RETURNS SETOF "ConfigurationFileVersions_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "ConfigurationFileVersions_Extended"
     WHERE "ConfigurationFile_Id" = configurationFileId AND "Instance_Name" = instanceName AND "Version_Number" = versionNumber;
$$;

-- Newest first; the file, instance and server narrow the list, count caps it.
CREATE OR REPLACE FUNCTION "ConfigurationFiles_GetConfigurationFileDeployments"(applicationId INT, configurationFileId INT, instanceName VARCHAR, serverId INT, maxCount INT)
RETURNS SETOF "ConfigurationFileDeployments_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT d.* FROM "ConfigurationFileDeployments_Extended" d
      JOIN "ConfigurationFiles" f ON f."ConfigurationFile_Id" = d."ConfigurationFile_Id"
     WHERE (applicationId IS NULL OR f."Application_Id" = applicationId)
       AND (configurationFileId IS NULL OR d."ConfigurationFile_Id" = configurationFileId)
       AND (instanceName IS NULL OR d."Instance_Name" = instanceName)
       AND (serverId IS NULL OR d."Server_Id" = serverId)
     ORDER BY d."DeployedOn_Date" DESC, d."ConfigurationFileDeployment_Id" DESC
     LIMIT maxCount;
$$;

-- A file without a path takes its name as the path.
CREATE OR REPLACE FUNCTION "ConfigurationFiles_CreateConfigurationFile"(applicationId INT, filePath TEXT, configurationFileName VARCHAR, description TEXT, configType VARCHAR, processingType VARCHAR)
RETURNS INT
LANGUAGE sql
AS $$
    INSERT INTO "ConfigurationFiles" ("Application_Id", "FilePath_Text", "ConfigurationFile_Name", "Description_Text", "ConfigType_Code", "VariableReplacement_Code")
    VALUES (applicationId, COALESCE(filePath, configurationFileName), configurationFileName, description, NULLIF(configType, ''), NULLIF(processingType, ''))
    RETURNING "ConfigurationFile_Id";
$$;

CREATE OR REPLACE PROCEDURE "ConfigurationFiles_UpdateConfigurationFile"(configurationFileId INT, active VARCHAR, configurationFileName VARCHAR, filePath TEXT, description TEXT, configType VARCHAR, processingType VARCHAR)
LANGUAGE sql
AS $$
    UPDATE "ConfigurationFiles"
       SET "Active_Indicator" = COALESCE(active, "Active_Indicator"),
           "ConfigurationFile_Name" = configurationFileName,
           "FilePath_Text" = COALESCE(filePath, configurationFileName, "FilePath_Text"),
           "Description_Text" = description,
           "ConfigType_Code" = NULLIF(configType, ''),
           "VariableReplacement_Code" = NULLIF(processingType, '')
     WHERE "ConfigurationFile_Id" = configurationFileId;
$$;

-- A new instance; given contents become its first version. A second instance of the same name
-- fails on the key.
CREATE OR REPLACE PROCEDURE "ConfigurationFiles_CreateConfigurationFileInstance"(configurationFileId INT, instanceName VARCHAR, environmentId INT, template VARCHAR, templateInstanceName VARCHAR, templateFormat VARCHAR, configType VARCHAR, restrictConfigToEnvironment VARCHAR, fileContents BYTEA)
LANGUAGE plpgsql
AS $$
BEGIN
    INSERT INTO "ConfigurationFileInstances" ("ConfigurationFile_Id", "Instance_Name", "Environment_Id", "Template_Indicator", "Template_Instance_Name",
                                              "TransformType_Code", "ConfigType_Code", "RestrictEnvironment_Indicator")
    VALUES (configurationFileId, instanceName, environmentId, COALESCE(template, 'N'), NULLIF(templateInstanceName, ''),
            NULLIF(templateFormat, ''), NULLIF(configType, ''), COALESCE(restrictConfigToEnvironment, 'N'));
    IF fileContents IS NOT NULL THEN
        INSERT INTO "ConfigurationFileVersions" ("ConfigurationFile_Id", "Instance_Name", "Version_Number", "File_Bytes", "CreatedOn_Date")
        VALUES (configurationFileId, instanceName,
                COALESCE((SELECT MAX("Version_Number") FROM "ConfigurationFileVersions" WHERE "ConfigurationFile_Id" = configurationFileId), 0) + 1,
                fileContents, (now() AT TIME ZONE 'UTC'));
    END IF;
END;
$$;

CREATE OR REPLACE PROCEDURE "ConfigurationFiles_UpdateConfigurationFileInstance"(configurationFileId INT, instanceName VARCHAR, environmentId INT, active VARCHAR, templateInstanceName VARCHAR, templateFormat VARCHAR, configType VARCHAR)
LANGUAGE sql
AS $$
    UPDATE "ConfigurationFileInstances"
       SET "Environment_Id" = environmentId,
           "Active_Indicator" = COALESCE(active, "Active_Indicator"),
           "Template_Instance_Name" = NULLIF(templateInstanceName, ''),
           "TransformType_Code" = NULLIF(templateFormat, ''),
           "ConfigType_Code" = NULLIF(configType, '')
     WHERE "ConfigurationFile_Id" = configurationFileId AND "Instance_Name" = instanceName;
$$;

-- One new version number for every instance in the list:
-- <ConfigFiles><Version Instance_Name=".." VersionNotes_Text=".." File_Bytes="base64"/>...</ConfigFiles>.
-- The releases (comma-separated release numbers of the file's application) are set to use it.
CREATE OR REPLACE PROCEDURE "ConfigurationFiles_CreateConfigurationFileVersions"(configurationFileId INT, versionsXml TEXT, releaseNumbers TEXT)
LANGUAGE plpgsql
AS $$
DECLARE
    nextVersion INT;
BEGIN
    PERFORM 1 FROM "ConfigurationFiles" WHERE "ConfigurationFile_Id" = configurationFileId FOR UPDATE;
    nextVersion := COALESCE((SELECT MAX("Version_Number") FROM "ConfigurationFileVersions" WHERE "ConfigurationFile_Id" = configurationFileId), 0) + 1;

    INSERT INTO "ConfigurationFileVersions" ("ConfigurationFile_Id", "Instance_Name", "Version_Number", "File_Bytes", "VersionNotes_Text", "CreatedOn_Date")
    SELECT configurationFileId, x.name, nextVersion, decode(COALESCE(x.bytes, ''), 'base64'), NULLIF(x.notes, ''), (now() AT TIME ZONE 'UTC')
      FROM XMLTABLE('/ConfigFiles/Version'
                    PASSING XMLPARSE(DOCUMENT regexp_replace(versionsXml, '^\s*<\?xml[^>]*\?>', ''))
                    COLUMNS name VARCHAR PATH '@Instance_Name', notes TEXT PATH '@VersionNotes_Text', bytes TEXT PATH '@File_Bytes') x;

    INSERT INTO "ReleaseConfigurationFiles" ("Release_Id", "ConfigurationFile_Id", "Version_Number")
    SELECT r."Release_Id", configurationFileId, nextVersion
      FROM "Releases" r
      JOIN "ConfigurationFiles" f ON f."Application_Id" = r."Application_Id" AND f."ConfigurationFile_Id" = configurationFileId
     WHERE r."Release_Number" IN (SELECT btrim(n) FROM unnest(string_to_array(releaseNumbers, ',')) n WHERE btrim(n) <> '')
    ON CONFLICT ("Release_Id", "ConfigurationFile_Id") DO UPDATE SET "Version_Number" = EXCLUDED."Version_Number";
END;
$$;

-- Removes the file with its instances, versions, deployments and release assignments.
CREATE OR REPLACE PROCEDURE "ConfigurationFiles_PurgeConfigurationFile"(configurationFileId INT)
LANGUAGE sql
AS $$
    DELETE FROM "ConfigurationFiles" WHERE "ConfigurationFile_Id" = configurationFileId;
$$;

-- purgeVersions 'Y' removes the instance and its versions; otherwise the instance is deactivated.
CREATE OR REPLACE PROCEDURE "ConfigurationFiles_PurgeConfigurationFileInstance"(configurationFileId INT, instanceName VARCHAR, purgeVersions VARCHAR)
LANGUAGE plpgsql
AS $$
BEGIN
    IF purgeVersions = 'Y' THEN
        DELETE FROM "ConfigurationFileDeployments" WHERE "ConfigurationFile_Id" = configurationFileId AND "Instance_Name" = instanceName;
        DELETE FROM "ConfigurationFileInstances" WHERE "ConfigurationFile_Id" = configurationFileId AND "Instance_Name" = instanceName;
    ELSE
        UPDATE "ConfigurationFileInstances" SET "Active_Indicator" = 'N' WHERE "ConfigurationFile_Id" = configurationFileId AND "Instance_Name" = instanceName;
    END IF;
END;
$$;
