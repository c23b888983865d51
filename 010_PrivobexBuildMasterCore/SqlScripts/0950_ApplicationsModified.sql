-- Who last created or changed an application's state, and when: the inactive applications list shows
-- who deactivated each one. Creating stores the user and date it is given; deactivating and
-- reactivating stamp the date.

ALTER TABLE "Applications" ADD COLUMN IF NOT EXISTS "ModifiedOn_Date" TIMESTAMP NULL;
ALTER TABLE "Applications" ADD COLUMN IF NOT EXISTS "ModifiedBy_User_Name" VARCHAR(50) NULL;

CREATE OR REPLACE VIEW "Applications_Extended" AS
SELECT a."Application_Id",
       a."Application_Name",
       a."Application_Description",
       a."ApplicationGroup_Id",
       ag."ApplicationGroup_Name",
       a."Raft_Id",
       r."Raft_Name",
       a."BuildNumber_Scheme_Name",
       a."ReleaseNumber_Scheme_Name",
       a."ApplicationConfiguration_Xml",
       a."Active_Indicator",
       a."ModifiedOn_Date",
       a."ModifiedBy_User_Name"
  FROM "Applications" a
  LEFT JOIN "ApplicationGroups" ag ON ag."ApplicationGroup_Id" = a."ApplicationGroup_Id"
  LEFT JOIN "Rafts" r ON r."Raft_Id" = a."Raft_Id";

DROP FUNCTION IF EXISTS "Applications_CreateApplication"(VARCHAR, VARCHAR, VARCHAR, INT, TEXT, TEXT, VARCHAR, TEXT);

CREATE OR REPLACE FUNCTION "Applications_CreateApplication"(applicationName VARCHAR, releaseNumberSchemeName VARCHAR, buildNumberSchemeName VARCHAR, applicationGroupId INT,
    modifiedByUserName VARCHAR, modifiedDate TIMESTAMP, applicationDescription TEXT, taskConfigurationXml TEXT, raftName VARCHAR, notes TEXT)
RETURNS INT
LANGUAGE sql
AS $$
    INSERT INTO "Applications" ("Application_Name", "ReleaseNumber_Scheme_Name", "BuildNumber_Scheme_Name", "ApplicationGroup_Id",
                                "ModifiedBy_User_Name", "ModifiedOn_Date",
                                "Application_Description", "ApplicationConfiguration_Xml", "Raft_Id", "Notes_Text")
    VALUES (applicationName, releaseNumberSchemeName, buildNumberSchemeName, applicationGroupId,
            modifiedByUserName, COALESCE(modifiedDate, now() AT TIME ZONE 'UTC'),
            applicationDescription, taskConfigurationXml, "__Applications_RaftId"(raftName), notes)
    RETURNING "Application_Id";
$$;

CREATE OR REPLACE PROCEDURE "Applications_DeactivateApplication"(applicationId INT)
LANGUAGE sql
AS $$
    UPDATE "Applications" SET "Active_Indicator" = 'N', "ModifiedOn_Date" = now() AT TIME ZONE 'UTC' WHERE "Application_Id" = applicationId;
$$;

CREATE OR REPLACE PROCEDURE "Applications_ReactivateApplication"(applicationId INT)
LANGUAGE sql
AS $$
    UPDATE "Applications" SET "Active_Indicator" = 'Y', "ModifiedOn_Date" = now() AT TIME ZONE 'UTC' WHERE "Application_Id" = applicationId;
$$;
