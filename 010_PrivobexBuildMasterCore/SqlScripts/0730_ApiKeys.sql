-- API keys and the log of the requests made with them.

CREATE OR REPLACE FUNCTION "ApiKeys_GetApiKeys"()
RETURNS SETOF "ApiKeys"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "ApiKeys" ORDER BY "ApiKey_Text";
$$;

CREATE OR REPLACE FUNCTION "ApiKeys_GetApiKey"(apiKeyId INT)
RETURNS SETOF "ApiKeys"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "ApiKeys" WHERE "ApiKey_Id" = apiKeyId;
$$;

-- The key a request presents, by its text.
CREATE OR REPLACE FUNCTION "ApiKeys_GetApiKeyByName"(apiKeyText VARCHAR)
RETURNS SETOF "ApiKeys"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "ApiKeys" WHERE "ApiKey_Text" = apiKeyText;
$$;

-- The key's access logs go with it (foreign key).
CREATE OR REPLACE PROCEDURE "ApiKeys_DeleteApiKey"(apiKeyId INT)
LANGUAGE sql
AS $$
    DELETE FROM "ApiKeys" WHERE "ApiKey_Id" = apiKeyId;
$$;

-- Logs one request; the key is found by its text (a key that no longer exists leaves the log's key empty).
CREATE OR REPLACE PROCEDURE "ApiKeys_LogRequest"(apiKeyText VARCHAR, requestDate TIMESTAMPTZ, requestUrl TEXT, requestMethod VARCHAR, requestIpAddress VARCHAR, responseStatusCode INT, requestBody BYTEA, responseBody BYTEA)
LANGUAGE sql
AS $$
    INSERT INTO "ApiKeyAccessLogs" ("ApiKey_Id", "Request_Date", "Request_Url", "Request_Method", "Request_Ip_Address", "Response_StatusCode", "Request_Body", "Response_Body")
    VALUES ((SELECT "ApiKey_Id" FROM "ApiKeys" WHERE "ApiKey_Text" = apiKeyText), requestDate AT TIME ZONE 'UTC', requestUrl, requestMethod, requestIpAddress, responseStatusCode, requestBody, responseBody);
$$;

-- The latest requests first: of one key or of all, at most maxCount of them (all when null).
CREATE OR REPLACE FUNCTION "ApiKeys_GetAccessLogs"(apiKeyId INT, maxCount INT)
RETURNS SETOF "ApiKeyAccessLogs_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "ApiKeyAccessLogs_Extended"
     WHERE apiKeyId IS NULL OR "ApiKey_Id" = apiKeyId
     ORDER BY "Request_Date" DESC, "ApiKeyAccessLog_Id" DESC
     LIMIT maxCount;
$$;

CREATE OR REPLACE FUNCTION "ApiKeys_GetAccessLog"(apiKeyAccessLogId INT)
RETURNS SETOF "ApiKeyAccessLogs_Extended"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "ApiKeyAccessLogs_Extended" WHERE "ApiKeyAccessLog_Id" = apiKeyAccessLogId;
$$;
