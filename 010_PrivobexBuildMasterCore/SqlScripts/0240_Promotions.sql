-- Scheduled promotions, manual approvals and automatic requirement statuses of builds in pipeline stages.

-- An approval carries the approver's comments, which the approval checklist shows.
ALTER TABLE "BuildPromotionApprovals" ADD COLUMN IF NOT EXISTS "Comments_Text" TEXT NULL;

CREATE OR REPLACE PROCEDURE "Promotions_AddApproval"(buildId INT, pipelineStageName VARCHAR, requirementIndex INT, approvalTypeCode VARCHAR, userName VARCHAR, requirementDescription TEXT, comments TEXT)
LANGUAGE sql
AS $$
    INSERT INTO "BuildPromotionApprovals" ("Build_Id", "PipelineStage_Name", "Requirement_Index", "ApprovalType_Code", "User_Name", "Requirement_Description", "Comments_Text", "Approved_Date")
    VALUES (buildId, pipelineStageName, requirementIndex, approvalTypeCode, userName, requirementDescription, NULLIF(comments, ''), (now() AT TIME ZONE 'UTC'));
$$;

CREATE OR REPLACE PROCEDURE "Promotions_DeleteApproval"(approvalId INT)
LANGUAGE sql
AS $$
    DELETE FROM "BuildPromotionApprovals" WHERE "Approval_Id" = approvalId;
$$;

-- The promotions due by the date given, earliest first.
CREATE OR REPLACE FUNCTION "Promotions_GetScheduled"(scheduledDate TIMESTAMP)
RETURNS SETOF "BuildPromotionsScheduled_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "BuildPromotionsScheduled_Extended"
     WHERE "PromoteOn_Date" <= scheduledDate
     ORDER BY "PromoteOn_Date", "Build_Id";
$$;

-- Schedules the build's promotion to the stage on the date given (or once the "after" date has
-- passed), replacing an earlier schedule; with neither date, the schedule is cleared. Without a
-- stage there is nothing to schedule.
CREATE OR REPLACE PROCEDURE "Promotions_SchedulePromotion"(buildId INT, pipelineStageName VARCHAR, promoteOnDate TIMESTAMP, comments TEXT, variablesXml TEXT, promoteAfter TIMESTAMP)
LANGUAGE plpgsql
AS $$
BEGIN
    IF pipelineStageName IS NULL THEN
        RETURN;
    END IF;
    IF COALESCE(promoteOnDate, promoteAfter) IS NULL THEN
        DELETE FROM "BuildPromotionsScheduled" WHERE "Build_Id" = buildId AND "PipelineStage_Name" = pipelineStageName;
        RETURN;
    END IF;
    INSERT INTO "BuildPromotionsScheduled" ("Build_Id", "PipelineStage_Name", "PromoteOn_Date", "Comments_Text", "Variables_Xml")
    VALUES (buildId, pipelineStageName, COALESCE(promoteOnDate, promoteAfter), comments, variablesXml)
    ON CONFLICT ("Build_Id", "PipelineStage_Name") DO UPDATE
       SET "PromoteOn_Date" = EXCLUDED."PromoteOn_Date",
           "Comments_Text" = EXCLUDED."Comments_Text",
           "Variables_Xml" = EXCLUDED."Variables_Xml";
END;
$$;

-- Records whether an automatic requirement of the stage is met for the build, found by its
-- application, release number (none for a build without release) and build number.
CREATE OR REPLACE PROCEDURE "Promotions_SetAutomaticRequirementStatus"(requirementId INT, applicationId INT, releaseNumber VARCHAR, buildNumber VARCHAR, pipelineStageName VARCHAR,
    met BOOLEAN, isError BOOLEAN, statusText TEXT)
LANGUAGE sql
AS $$
    INSERT INTO "BuildPromotionRequirementStatuses" ("Requirement_Id", "Build_Id", "PipelineStage_Name", "Met_Indicator", "Error_Indicator", "Status_Text", "Checked_Date")
    SELECT requirementId::VARCHAR, b."Build_Id", pipelineStageName,
           CASE WHEN met THEN 'Y' ELSE 'N' END, CASE WHEN isError THEN 'Y' ELSE 'N' END, statusText, (now() AT TIME ZONE 'UTC')
      FROM "Builds" b
      LEFT JOIN "Releases" r ON r."Release_Id" = b."Release_Id"
     WHERE b."Application_Id" = applicationId AND b."Build_Number" = buildNumber
       AND r."Release_Number" IS NOT DISTINCT FROM releaseNumber
    ON CONFLICT ("Build_Id", "PipelineStage_Name", "Requirement_Id") DO UPDATE
       SET "Met_Indicator" = EXCLUDED."Met_Indicator",
           "Error_Indicator" = EXCLUDED."Error_Indicator",
           "Status_Text" = EXCLUDED."Status_Text",
           "Checked_Date" = EXCLUDED."Checked_Date";
$$;
