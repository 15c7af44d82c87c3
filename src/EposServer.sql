-- The database of the back-end server on MariaDB: mysql -u root < src/EposServer.sql
CREATE DATABASE IF NOT EXISTS EposServer;
CREATE USER IF NOT EXISTS 'eposserver'@'localhost' IDENTIFIED BY 'eposserver';
GRANT ALL PRIVILEGES ON EposServer.* TO 'eposserver'@'localhost';
USE EposServer;

-- One row a track; rows with IsBackup=1 are copies kept aside.
CREATE TABLE IF NOT EXISTS TrackingMaster (
    FileName VARCHAR(100) NOT NULL PRIMARY KEY,
    TrackOffset INT NOT NULL DEFAULT 0,
    TrackType INT NOT NULL DEFAULT 0,
    OnEcr INT NOT NULL DEFAULT 0,
    SubTotal DECIMAL(12, 2) NOT NULL DEFAULT 0,
    Location INT NOT NULL DEFAULT 0,
    SaleSuspend TINYINT(1) NOT NULL DEFAULT 0,
    Training TINYINT(1) NOT NULL DEFAULT 0,
    ClerkLastUsed INT NOT NULL DEFAULT 0,
    PLUCount INT NOT NULL DEFAULT 0,
    ClerkForNextPickup INT NOT NULL DEFAULT 0,
    LocalTrack TINYINT(1) NOT NULL DEFAULT 0,
    LockedToClerk INT NOT NULL DEFAULT 0,
    EFTLockedByECR INT NOT NULL DEFAULT 0,
    IsEngineerTrack TINYINT(1) NOT NULL DEFAULT 0,
    TotalJournalItems INT NOT NULL DEFAULT 0,
    IsBackup TINYINT(1) NOT NULL DEFAULT 0
);

-- Where each till's UDP listener is found.
CREATE TABLE IF NOT EXISTS Ecr (
    EcrNo INT NOT NULL PRIMARY KEY,
    IPAddress VARCHAR(45) NOT NULL,
    UDPPort INT NOT NULL
);

INSERT IGNORE INTO Ecr (EcrNo, IPAddress, UDPPort) VALUES (1, '127.0.0.1', 16001);
