-- Stand-in for the console's SQL Server database: schema dbo with only the columns the plugin reads.
SET client_min_messages = warning;
CREATE SCHEMA IF NOT EXISTS dbo;
CREATE TABLE IF NOT EXISTS dbo.Threats (
	ThreatInstanceID bigint,
	FirstDetectedAt timestamp,
	ComputerID int,
	ThreatName text,
	FullFilePath text
);
CREATE TABLE IF NOT EXISTS dbo.ComputersAndDeletedComputers (
	ID int,
	Name text
);
