-- Container images attached to builds. The same repository tag is attached to a build once.

CREATE OR REPLACE FUNCTION "Containers_GetContainers"(applicationId INT)
RETURNS SETOF "BuildContainers"
LANGUAGE sql STABLE
AS $$
    SELECT c.* FROM "BuildContainers" c
      JOIN "Builds" b ON b."Build_Id" = c."Build_Id"
     WHERE applicationId IS NULL OR b."Application_Id" = applicationId
     ORDER BY c."Container_Id" DESC;
$$;

CREATE OR REPLACE PROCEDURE "Containers_CreateContainer"(repositoryName TEXT, secureResourceName TEXT, tagName TEXT, buildId INT, imageDigest TEXT)
LANGUAGE plpgsql
AS $$
BEGIN
    IF EXISTS (SELECT 1 FROM "BuildContainers" c
                WHERE c."Build_Id" = buildId AND c."Repository_Name" = repositoryName AND c."Tag_Name" IS NOT DISTINCT FROM tagName) THEN
        RAISE EXCEPTION 'The container %:% is already attached to this build.', repositoryName, tagName USING ERRCODE = 'unique_violation';
    END IF;
    INSERT INTO "BuildContainers" ("Build_Id", "Repository_Name", "SecureResource_Name", "Tag_Name", "Image_Digest", "Created_Date")
    VALUES (buildId, repositoryName, secureResourceName, tagName, NULLIF(imageDigest, ''), (now() AT TIME ZONE 'UTC'));
END;
$$;

CREATE OR REPLACE PROCEDURE "Containers_DeleteContainer"(containerId INT)
LANGUAGE sql
AS $$
    DELETE FROM "BuildContainers" WHERE "Container_Id" = containerId;
$$;
