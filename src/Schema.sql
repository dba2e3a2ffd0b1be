-- Database schema of the Publisher Service on MariaDB (run as root; re-runnable): the sample target database
-- renlerio_sample, the association map Renlerio_CONFIG, and the user publisher that the service connects as.
CREATE DATABASE IF NOT EXISTS renlerio_sample;
USE renlerio_sample;
CREATE TABLE IF NOT EXISTS SchemaVersion (Version VARCHAR(32) NOT NULL);
DELETE FROM SchemaVersion;
INSERT INTO SchemaVersion (Version) VALUES ('3.0.1');
CREATE TABLE IF NOT EXISTS Log (Id INT AUTO_INCREMENT PRIMARY KEY, EntryName VARCHAR(100) NOT NULL, Date DATETIME(3) NOT NULL, MessageXml LONGTEXT NOT NULL);
-- Written by the publishing engine (stubs/PublishSupport): one row per published publish set, one licence row.
CREATE TABLE IF NOT EXISTS PublishSet (Identifier CHAR(36) NOT NULL PRIMARY KEY, Name VARCHAR(255) NOT NULL, SourceDb VARCHAR(128) NULL,
    PublishedBy VARCHAR(128) NOT NULL, PublishedFrom VARCHAR(128) NOT NULL, PublishDate DATETIME(3) NOT NULL, PublishRequired TINYINT(1) NOT NULL,
    LastCompiled DATETIME(3) NULL, LastOptimized DATETIME(3) NULL, TableCount INT NOT NULL, ImageCount INT NOT NULL,
    CompositionCount INT NOT NULL, TemplateCount INT NOT NULL, AuthTableCount INT NOT NULL);
CREATE TABLE IF NOT EXISTS PublishedLicense (Id TINYINT NOT NULL PRIMARY KEY, LicenseKey VARCHAR(64) NOT NULL, LicensedTo VARCHAR(255) NOT NULL, UserCount INT NOT NULL, LicensedSku VARCHAR(64) NOT NULL);

CREATE DATABASE IF NOT EXISTS Renlerio_CONFIG;
USE Renlerio_CONFIG;
CREATE TABLE IF NOT EXISTS DatabaseMap (DatabaseMapID INT AUTO_INCREMENT PRIMARY KEY, AssociationID VARCHAR(32) NOT NULL UNIQUE, ServerName VARCHAR(128) NOT NULL, DatabaseName VARCHAR(128) NOT NULL);
CREATE TABLE IF NOT EXISTS ConnectionInfo (DatabaseMapID INT NOT NULL, Role VARCHAR(128) NOT NULL, UserName VARCHAR(128) NOT NULL, Password VARCHAR(128) NULL, PRIMARY KEY (DatabaseMapID, Role));
CREATE OR REPLACE PROCEDURE GetDatabaseMap(IN AssociationID VARCHAR(32))
    SELECT m.DatabaseMapID FROM DatabaseMap m WHERE m.AssociationID = AssociationID;
CREATE OR REPLACE PROCEDURE GetConnectionInfoByMapID(IN DatabaseMapID INT, IN Role VARCHAR(128))
    SELECT m.ServerName, m.DatabaseName, c.UserName, c.Password FROM DatabaseMap m JOIN ConnectionInfo c ON c.DatabaseMapID = m.DatabaseMapID
    WHERE m.DatabaseMapID = DatabaseMapID AND c.Role = Role;
-- The sample organisation: its server is this instance (the port it was loaded on).
REPLACE INTO DatabaseMap VALUES (1, 'SampleOrg', CONCAT('127.0.0.1,', @@port), 'renlerio_sample');
REPLACE INTO ConnectionInfo VALUES (1, 'DbAdminUser', 'publisher', 'publisher');

-- 'publisher'@'localhost' too: the anonymous ''@'localhost' of a fresh install would otherwise shadow '%' over 127.0.0.1.
CREATE USER IF NOT EXISTS 'publisher'@'%' IDENTIFIED BY 'publisher';
CREATE USER IF NOT EXISTS 'publisher'@'localhost' IDENTIFIED BY 'publisher';
GRANT ALL PRIVILEGES ON `renlerio\_sample`.* TO 'publisher'@'%', 'publisher'@'localhost';
GRANT ALL PRIVILEGES ON `Renlerio\_CONFIG`.* TO 'publisher'@'%', 'publisher'@'localhost';
