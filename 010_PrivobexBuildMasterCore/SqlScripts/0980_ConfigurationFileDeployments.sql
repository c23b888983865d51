-- A configuration file version written to a server by a deployment execution, dated now.
CREATE OR REPLACE PROCEDURE "ConfigurationFiles_RecordDeployment"(configurationFileId INT, instanceName VARCHAR, versionNumber INT, executionId INT, serverId INT, environmentId INT, deployedToPath TEXT)
LANGUAGE sql
AS $$
    INSERT INTO "ConfigurationFileDeployments" ("ConfigurationFile_Id", "Instance_Name", "Version_Number", "Execution_Id", "Server_Id", "Environment_Id", "DeployedTo_Path", "DeployedOn_Date")
    VALUES (configurationFileId, instanceName, versionNumber, executionId, serverId, environmentId, deployedToPath, (now() AT TIME ZONE 'UTC'));
$$;

-- The configuration file pages read a deployment's application, an instance's environment order
-- and a version's file path.
CREATE OR REPLACE VIEW "ConfigurationFileDeployments_Extended" AS
SELECT dp."ConfigurationFileDeployment_Id",
       dp."ConfigurationFile_Id",
       cf."ConfigurationFile_Name",
       cf."FilePath_Text",
       dp."Instance_Name",
       dp."Version_Number",
       dp."Execution_Id",
       dp."Server_Id",
       s."Server_Name",
       dp."Environment_Id",
       e."Environment_Name",
       dp."Release_Id",
       r."Release_Name",
       b."Build_Number",
       dp."DeployedTo_Path",
       dp."DeployedOn_Date",
       dp."DeployedBy_User_Name",
       cf."Application_Id"
  FROM "ConfigurationFileDeployments" dp
  JOIN "ConfigurationFiles" cf ON cf."ConfigurationFile_Id" = dp."ConfigurationFile_Id"
  LEFT JOIN "Servers" s ON s."Server_Id" = dp."Server_Id"
  LEFT JOIN "Environments" e ON e."Environment_Id" = dp."Environment_Id"
  LEFT JOIN "Releases" r ON r."Release_Id" = dp."Release_Id"
  LEFT JOIN "Builds" b ON b."Build_Id" = dp."Build_Id";

CREATE OR REPLACE VIEW "ConfigurationFileInstances_Extended" AS
SELECT i."ConfigurationFile_Id",
       cf."Application_Id",
       cf."FilePath_Text",
       cf."VariableReplacement_Code",
       i."Instance_Name",
       i."ConfigType_Code",
       i."Environment_Id",
       e."Environment_Name",
       i."Template_Instance_Name",
       i."TransformType_Code",
       i."EditorType_Code",
       i."Template_Indicator",
       i."RestrictEnvironment_Indicator",
       i."Active_Indicator",
       lv."Version_Number" AS "LatestVersion_Version_Number",
       lv."File_Bytes" AS "LatestVersion_File_Bytes",
       lv."VersionNotes_Text" AS "LatestVersion_VersionNotes_Text",
       lv."CreatedOn_Date" AS "LatestVersion_CreatedOn_Date",
       lv."CreatedBy_User_Name" AS "LatestVersion_CreatedByUser_Name",
       e."Display_Sequence"
  FROM "ConfigurationFileInstances" i
  JOIN "ConfigurationFiles" cf ON cf."ConfigurationFile_Id" = i."ConfigurationFile_Id"
  LEFT JOIN "Environments" e ON e."Environment_Id" = i."Environment_Id"
  LEFT JOIN LATERAL (SELECT v.* FROM "ConfigurationFileVersions" v
                      WHERE v."ConfigurationFile_Id" = i."ConfigurationFile_Id" AND v."Instance_Name" = i."Instance_Name"
                      ORDER BY v."Version_Number" DESC LIMIT 1) lv ON TRUE;

CREATE OR REPLACE VIEW "ConfigurationFileVersions_Extended" AS
SELECT v."ConfigurationFile_Id",
       v."Instance_Name",
       v."Version_Number",
       v."File_Bytes",
       v."VersionNotes_Text",
       cf."VariableReplacement_Code",
       v."CreatedOn_Date",
       v."CreatedBy_User_Name",
       cf."Application_Id",
       a."ApplicationGroup_Id",
       i."Environment_Id",
       cf."FilePath_Text"
  FROM "ConfigurationFileVersions" v
  JOIN "ConfigurationFileInstances" i ON i."ConfigurationFile_Id" = v."ConfigurationFile_Id" AND i."Instance_Name" = v."Instance_Name"
  JOIN "ConfigurationFiles" cf ON cf."ConfigurationFile_Id" = v."ConfigurationFile_Id"
  LEFT JOIN "Applications" a ON a."Application_Id" = cf."Application_Id";
