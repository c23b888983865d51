-- A CI server's build with the build it was last imported as (null columns when it wasn't), as the
-- CI builds page links to that build.
CREATE OR REPLACE VIEW "CIServerBuilds_Extended" AS
SELECT b."SecureResource_Id",
       sr."SecureResource_Name",
       sr."Application_Id",
       b."Scope_Text",
       b."CIBuild_Id",
       b."CIBuild_Number",
       b."CIBuild_Url",
       b."CIBuild_Date",
       b."Status_Text",
       b."LastImported_Build_Id",
       a."Application_Name",
       ib."Build_Id",
       ib."Build_Number",
       ib."Release_Number",
       ib."Release_Name",
       ib."BuildStatus_Name",
       ib."CreatedOn_Date",
       ib."Latest_Execution_Status_Code"
  FROM "CIServerBuilds" b
  JOIN "SecureResources" sr ON sr."SecureResource_Id" = b."SecureResource_Id"
  LEFT JOIN "Applications" a ON a."Application_Id" = sr."Application_Id"
  LEFT JOIN "Builds_Extended" ib ON ib."Build_Id" = b."LastImported_Build_Id";
