-- What the release and build pages change.

-- deployables: a JSON array of {Deployable_Id, Referenced_Release_Number}; the release's deployables
-- become these, each included ('I'), or referenced at a release of its application ('R') when it
-- names one.
CREATE OR REPLACE PROCEDURE "Releases_SetReleaseDeployables"(releaseId INT, deployables TEXT)
LANGUAGE sql
AS $$
    DELETE FROM "ReleaseDeployables" WHERE "Release_Id" = releaseId;
    INSERT INTO "ReleaseDeployables" ("Release_Id", "Deployable_Id", "InclusionType_Code", "Referenced_Release_Number")
    SELECT DISTINCT ON (x."Deployable_Id")
           releaseId, x."Deployable_Id", CASE WHEN x."Referenced_Release_Number" IS NULL THEN 'I' ELSE 'R' END, x."Referenced_Release_Number"
      FROM json_to_recordset(COALESCE(deployables, '[]')::json) AS x("Deployable_Id" INT, "Referenced_Release_Number" VARCHAR)
     WHERE x."Deployable_Id" IS NOT NULL;
$$;
