-- The service's own log (the diagnostic center).

-- Newest first, at most as many as given; a null minimum level or category filters nothing, and an
-- empty category stands for messages without one.
CREATE OR REPLACE FUNCTION "LogMessages_GetMessages"(maxCount INT, minimumLevel INT, categoryName VARCHAR)
RETURNS SETOF "LogMessages_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "LogMessages_Extended"
     WHERE (minimumLevel IS NULL OR "Message_Level" >= minimumLevel)
       AND (categoryName IS NULL
            OR (categoryName = '' AND COALESCE("Category_Name", '') = '')
            OR "Category_Name" = categoryName)
     ORDER BY "LogMessage_Id" DESC
     LIMIT maxCount;
$$;

CREATE OR REPLACE FUNCTION "LogMessages_GetMessage"(logMessageId INT)
RETURNS SETOF "LogMessages_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "LogMessages_Extended" WHERE "LogMessage_Id" = logMessageId;
$$;

CREATE OR REPLACE FUNCTION "LogMessages_GetCategories"()
RETURNS TABLE ("Category_Name" VARCHAR)
LANGUAGE sql STABLE
AS $$
    SELECT DISTINCT m."Category_Name" FROM "LogMessages" m ORDER BY 1;
$$;

-- One message, or all of them when no id is given.
CREATE OR REPLACE PROCEDURE "LogMessages_DeleteMessages"(logMessageId INT)
LANGUAGE sql
AS $$
    DELETE FROM "LogMessages" WHERE logMessageId IS NULL OR "LogMessage_Id" = logMessageId;
$$;

-- Keeps the newest messages, as many as given.
CREATE OR REPLACE PROCEDURE "LogMessages_PurgeOldMessages"(keepCount INT)
LANGUAGE sql
AS $$
    DELETE FROM "LogMessages"
     WHERE "LogMessage_Id" NOT IN (SELECT "LogMessage_Id" FROM "LogMessages" ORDER BY "LogMessage_Id" DESC LIMIT GREATEST(keepCount, 0));
$$;

-- A message written by the web application's error log (DatabaseErrorMessenger).
CREATE OR REPLACE PROCEDURE "LogMessages_AddMessage"(categoryName VARCHAR, messageLevel INT, messageText TEXT, detailsBytes BYTEA, serverId INT, loggedDate TIMESTAMP)
LANGUAGE sql
AS $$
    INSERT INTO "LogMessages" ("Category_Name", "Message_Level", "Message_Text", "Details_Bytes", "Server_Id", "Logged_Date")
    VALUES (categoryName, messageLevel, messageText, detailsBytes, serverId, loggedDate);
$$;
