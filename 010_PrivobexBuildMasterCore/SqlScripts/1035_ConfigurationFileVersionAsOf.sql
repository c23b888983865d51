-- A version number is taken per file (each save numbers the instances it changes), so an instance has no row
-- at most numbers: the instance's version N is the instance as it stood at N (its latest version up to N), and
-- no number gives its latest version. The versions page compares an instance's version N with N - 1, and the
-- view and compare pages take the version as optional.
CREATE OR REPLACE FUNCTION "ConfigurationFiles_GetConfigurationFileVersion"(configurationFileId INT, instanceName VARCHAR, versionNumber INT)
RETURNS SETOF "ConfigurationFileVersions_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "ConfigurationFileVersions_Extended"
     WHERE "ConfigurationFile_Id" = configurationFileId AND "Instance_Name" = instanceName
       AND (versionNumber IS NULL OR "Version_Number" <= versionNumber)
     ORDER BY "Version_Number" DESC
     LIMIT 1;
$$;
