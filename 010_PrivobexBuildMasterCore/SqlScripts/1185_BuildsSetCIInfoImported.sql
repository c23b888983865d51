-- A build imported from a CI build is also recorded on that CI build (the build it was last imported as), which the
-- CI builds pages show in "Imported as Build"; the CI project is the application's secure resource of that name.
CREATE OR REPLACE PROCEDURE "Builds_SetCIInfo"(buildId INT, projectName TEXT, buildSource TEXT)
LANGUAGE sql
AS $$
    UPDATE "Builds" SET "CIProject_Name" = projectName, "CIBuild_Id" = buildSource WHERE "Build_Id" = buildId;
    UPDATE "CIServerBuilds" c SET "LastImported_Build_Id" = b."Build_Id"
      FROM "Builds" b, "SecureResources" sr
     WHERE b."Build_Id" = buildId AND sr."SecureResource_Id" = c."SecureResource_Id"
       AND sr."SecureResource_Name" = projectName AND sr."Application_Id" = b."Application_Id" AND c."CIBuild_Id" = buildSource;
$$;
