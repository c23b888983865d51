-- Outputs (reports) of executions. An execution can record several, of any type, each under its
-- own sequence number, which the build report URLs name.

ALTER TABLE "BuildOutputs" ADD COLUMN IF NOT EXISTS "Output_Sequence" INT NOT NULL DEFAULT 1;
ALTER TABLE "BuildOutputs" DROP CONSTRAINT IF EXISTS "BuildOutputs_pkey";
ALTER TABLE "BuildOutputs" ADD CONSTRAINT "BuildOutputs_pkey" PRIMARY KEY ("Execution_Id", "Output_Sequence");

CREATE OR REPLACE FUNCTION "BuildOutputs_GetOutput"(executionId INT, outputSequence INT)
RETURNS SETOF "BuildOutputs"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "BuildOutputs" WHERE "Execution_Id" = executionId AND "Output_Sequence" = outputSequence;
$$;
