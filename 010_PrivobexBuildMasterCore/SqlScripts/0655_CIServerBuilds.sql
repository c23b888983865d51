-- Builds seen on a CI server connection (a secure resource).

CREATE OR REPLACE FUNCTION "CIServerBuilds_GetBuild"(secureResourceId INT, ciBuildId VARCHAR)
RETURNS SETOF "CIServerBuilds_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "CIServerBuilds_Extended" WHERE "SecureResource_Id" = secureResourceId AND "CIBuild_Id" = ciBuildId
     ORDER BY "Scope_Text" LIMIT 1;
$$;

-- Newest first; count caps the list.
CREATE OR REPLACE FUNCTION "CIServerBuilds_GetBuilds"(secureResourceId INT, maxCount INT)
RETURNS SETOF "CIServerBuilds_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "CIServerBuilds_Extended" WHERE "SecureResource_Id" = secureResourceId
     ORDER BY "CIBuild_Date" DESC NULLS LAST, "CIBuild_Id" DESC
     LIMIT maxCount;
$$;
