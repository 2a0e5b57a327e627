CREATE TABLE updateFileTable (fileName TEXT, fileVersion TEXT);
