-- Creates an API key (apiKeyId null) or changes one; returns its id.
CREATE OR REPLACE FUNCTION "ApiKeys_CreateOrUpdateApiKey"(apiKeyId INT, apiKeyText VARCHAR, apiKeyDescription TEXT, apiKeyConfiguration TEXT)
RETURNS INT
LANGUAGE plpgsql
AS $$
DECLARE
    id INT := apiKeyId;
BEGIN
    IF id IS NULL THEN
        INSERT INTO "ApiKeys" ("ApiKey_Text", "ApiKey_Description", "ApiKey_Configuration")
        VALUES (apiKeyText, apiKeyDescription, apiKeyConfiguration)
        RETURNING "ApiKey_Id" INTO id;
    ELSE
        UPDATE "ApiKeys"
           SET "ApiKey_Text" = apiKeyText, "ApiKey_Description" = apiKeyDescription, "ApiKey_Configuration" = apiKeyConfiguration
         WHERE "ApiKey_Id" = id;
        IF NOT FOUND THEN
            RAISE EXCEPTION 'API key % does not exist.', id;
        END IF;
    END IF;
    RETURN id;
END;
$$;
