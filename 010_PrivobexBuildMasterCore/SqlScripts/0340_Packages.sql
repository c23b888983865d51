-- Packages attached to builds. The same package version from the same source is attached once.

CREATE OR REPLACE FUNCTION "Packages_GetPackages"(buildId INT)
RETURNS SETOF "BuildPackages"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "BuildPackages" WHERE "Build_Id" = buildId ORDER BY "Package_Id";
$$;

CREATE OR REPLACE PROCEDURE "Packages_CreatePackage"(packageName TEXT, packageSource TEXT, packageVersion TEXT, buildId INT, packageType TEXT)
LANGUAGE plpgsql
AS $$
BEGIN
    IF EXISTS (SELECT 1 FROM "BuildPackages" p
                WHERE p."Build_Id" = buildId AND p."Package_Name" = packageName
                  AND p."PackageSource_Name" IS NOT DISTINCT FROM packageSource AND p."Version_Text" IS NOT DISTINCT FROM packageVersion) THEN
        RAISE EXCEPTION 'The package % % is already attached to this build.', packageName, packageVersion USING ERRCODE = 'unique_violation';
    END IF;
    INSERT INTO "BuildPackages" ("Build_Id", "Package_Name", "PackageSource_Name", "Version_Text", "PackageType_Code", "Created_Date")
    VALUES (buildId, packageName, packageSource, packageVersion, packageType, (now() AT TIME ZONE 'UTC'));
END;
$$;

CREATE OR REPLACE PROCEDURE "Packages_DeletePackage"(packageId INT)
LANGUAGE sql
AS $$
    DELETE FROM "BuildPackages" WHERE "Package_Id" = packageId;
$$;
