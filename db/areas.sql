-- The areas (tenants) database of the cloud mode: each host's database.
CREATE TABLE Area (AreaId INTEGER PRIMARY KEY AUTOINCREMENT, name NVARCHAR NOT NULL, dbName NVARCHAR NOT NULL, host NVARCHAR NOT NULL, ConnectionString NVARCHAR NOT NULL);
