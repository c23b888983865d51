-- A server's status is Unknown until the service first checks it (the pages and the service messenger read
-- no other value for a server that was never checked).
ALTER TABLE "Servers" ALTER COLUMN "ServerStatus_Code" SET DEFAULT 'UNKWN';
UPDATE "Servers" SET "ServerStatus_Code" = 'UNKWN' WHERE "ServerStatus_Code" IS NULL;
