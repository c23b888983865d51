-- Rows that a new installation needs and that the code reads without creating them.

-- The default raft (RaftId.DefaultRaftId): the one raft items go to when no other is chosen.
INSERT INTO "Rafts" ("Raft_Id", "Raft_Name", "Raft_Configuration")
VALUES (1, 'Default', NULL)
ON CONFLICT DO NOTHING;

SELECT setval(pg_get_serial_sequence('"Rafts"', 'Raft_Id'), (SELECT MAX("Raft_Id") FROM "Rafts"));
