-- What the infrastructure pages read: each environment with the number of servers in it.

CREATE OR REPLACE VIEW "Environments_Extended" AS
SELECT e."Environment_Id",
       e."Environment_Name",
       e."Environment_Description",
       e."Parent_Environment_Id",
       p."Environment_Name" AS "Parent_Environment_Name",
       e."Display_Sequence",
       (SELECT COUNT(*)::INT FROM "EnvironmentServers" es WHERE es."Environment_Id" = e."Environment_Id") AS "Servers_Count"
  FROM "Environments" e
  LEFT JOIN "Environments" p ON p."Environment_Id" = e."Parent_Environment_Id";

-- A variable value renderer is deleted by its id.
CREATE OR REPLACE PROCEDURE "VariableValueRenderers_DeleteVariableValueRenderer"(variableValueRendererId INT)
LANGUAGE sql AS $$
    DELETE FROM "VariableValueRenderers" WHERE "VariableValueRenderer_Id" = variableValueRendererId;
$$;
