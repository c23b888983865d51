-- Notifications to the administrators (upgrades, new versions).

CREATE OR REPLACE PROCEDURE "Notifications_AddNotification"(subjectText TEXT, bodyText TEXT)
LANGUAGE sql
AS $$
    INSERT INTO "Notifications" ("Subject_Text", "Body_Text", "Created_Date") VALUES (subjectText, bodyText, now() AT TIME ZONE 'UTC');
$$;

CREATE OR REPLACE FUNCTION "Notifications_GetNotification"(notificationId INT)
RETURNS SETOF "Notifications"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Notifications" WHERE "Notification_Id" = notificationId;
$$;

-- Newest first, at most as many as given (all for null); only unread ones when asked.
CREATE OR REPLACE FUNCTION "Notifications_GetNotifications"(maxCount INT, unreadOnly BOOLEAN)
RETURNS SETOF "Notifications"
LANGUAGE sql STABLE
AS $$
    SELECT * FROM "Notifications"
     WHERE NOT COALESCE(unreadOnly, FALSE) OR "Read_Indicator" = 'N'
     ORDER BY "Created_Date" DESC, "Notification_Id" DESC
     LIMIT maxCount;
$$;

CREATE OR REPLACE PROCEDURE "Notifications_SetReadIndicator"(notificationId INT, isRead BOOLEAN)
LANGUAGE sql
AS $$
    UPDATE "Notifications" SET "Read_Indicator" = CASE WHEN isRead THEN 'Y' ELSE 'N' END WHERE "Notification_Id" = notificationId;
$$;

CREATE OR REPLACE PROCEDURE "Notifications_DeleteNotification"(notificationId INT)
LANGUAGE sql
AS $$
    DELETE FROM "Notifications" WHERE "Notification_Id" = notificationId;
$$;
