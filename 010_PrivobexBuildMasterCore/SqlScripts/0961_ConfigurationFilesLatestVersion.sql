-- A configuration file's latest version number (the highest of its instances' versions), as the
-- release page shows it for files whose version the release doesn't pin.
CREATE OR REPLACE VIEW "ConfigurationFiles_Extended" AS
SELECT cf."ConfigurationFile_Id",
       cf."Application_Id",
       a."Application_Name",
       cf."Deployable_Id",
       d."Deployable_Name",
       cf."ConfigurationFile_Name",
       cf."FilePath_Text",
       cf."Description_Text",
       cf."ConfigType_Code",
       cf."VariableReplacement_Code",
       cf."Active_Indicator",
       ld."DeployedOn_Date" AS "LatestDeployment_DeployedOn_Date",
       ld."Server_Name" AS "LatestDeployment_Server_Name",
       (SELECT MAX(v."Version_Number") FROM "ConfigurationFileVersions" v
         WHERE v."ConfigurationFile_Id" = cf."ConfigurationFile_Id") AS "LatestVersion_Version_Number"
  FROM "ConfigurationFiles" cf
  LEFT JOIN "Applications" a ON a."Application_Id" = cf."Application_Id"
  LEFT JOIN "Deployables" d ON d."Deployable_Id" = cf."Deployable_Id"
  LEFT JOIN LATERAL (SELECT dp."DeployedOn_Date", s."Server_Name" FROM "ConfigurationFileDeployments" dp
                       LEFT JOIN "Servers" s ON s."Server_Id" = dp."Server_Id"
                      WHERE dp."ConfigurationFile_Id" = cf."ConfigurationFile_Id"
                      ORDER BY dp."DeployedOn_Date" DESC LIMIT 1) ld ON TRUE;
