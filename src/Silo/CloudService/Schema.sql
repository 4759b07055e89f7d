-- Project.Orleans. The program's own part: its tables in the schema cloud.
CREATE SCHEMA [cloud]
GO
CREATE TABLE [cloud].[Function]
(
    [modulePath] NVARCHAR(450) NOT NULL PRIMARY KEY,
    [scriptContent] NVARCHAR(MAX) NOT NULL
);
CREATE TABLE [cloud].[NodePackage]
(
    [id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [packageName] NVARCHAR(214) NOT NULL,
    [drName] NVARCHAR(214) NOT NULL,
    [version] NVARCHAR(64) NULL,
    -- 0 not yet installed, 1 installed, -1 the install failed
    [state] INT NOT NULL DEFAULT 0
);
GO
-- Orleans' part: the tables of the ADO.NET providers the silo configures (clustering, grain
-- storage, reminders), and in OrleansQuery each query those providers read at start, by key.
CREATE TABLE OrleansQuery
(
    QueryKey VARCHAR(64) NOT NULL PRIMARY KEY,
    QueryText NVARCHAR(MAX) NOT NULL
);
CREATE TABLE OrleansMembershipVersionTable
(
    DeploymentId NVARCHAR(150) NOT NULL PRIMARY KEY,
    Version INT NOT NULL DEFAULT 0
);
CREATE TABLE OrleansMembershipTable
(
    DeploymentId NVARCHAR(150) NOT NULL,
    Address VARCHAR(45) NOT NULL,
    Port INT NOT NULL,
    Generation INT NOT NULL,
    SiloName NVARCHAR(150) NOT NULL,
    HostName NVARCHAR(150) NOT NULL,
    Status INT NOT NULL,
    ProxyPort INT NOT NULL,
    SuspectTimes VARCHAR(8000) NULL,
    StartTime DATETIME2(3) NOT NULL,
    IAmAliveTime DATETIME2(3) NOT NULL,
    PRIMARY KEY (DeploymentId, Address, Port, Generation)
);
CREATE TABLE OrleansRemindersTable
(
    ServiceId NVARCHAR(150) NOT NULL,
    GrainId VARCHAR(150) NOT NULL,
    ReminderName NVARCHAR(150) NOT NULL,
    StartTime DATETIME2(3) NOT NULL,
    Period BIGINT NOT NULL,
    GrainHash INT NOT NULL,
    Version INT NOT NULL,
    PRIMARY KEY (ServiceId, GrainId, ReminderName)
);
CREATE TABLE OrleansStorage
(
    GrainIdHash INT NOT NULL,
    GrainIdN0 BIGINT NOT NULL,
    GrainIdN1 BIGINT NOT NULL,
    GrainTypeHash INT NOT NULL,
    GrainTypeString NVARCHAR(512) NOT NULL,
    GrainIdExtensionString NVARCHAR(512) NULL,
    ServiceId NVARCHAR(150) NOT NULL,
    PayloadBinary VARBINARY(MAX) NULL,
    PayloadXml NVARCHAR(MAX) NULL,
    PayloadJson NVARCHAR(MAX) NULL,
    Version INT NULL
);
GO
-- Membership: a write first raises the deployment's version from the one the silo read (@Version),
-- so that a silo working from a stale table changes nothing; the answer is 1 when the row changed.
INSERT INTO OrleansQuery (QueryKey, QueryText) VALUES
('GatewaysQueryKey', 'SELECT Address, ProxyPort, Generation FROM OrleansMembershipTable
    WHERE DeploymentId = @DeploymentId AND Status = @Status AND ProxyPort > 0;'),
('MembershipReadRowKey', 'SELECT v.DeploymentId, m.Address, m.Port, m.Generation, m.SiloName, m.HostName, m.Status, m.ProxyPort,
        m.SuspectTimes, m.StartTime, m.IAmAliveTime, v.Version
    FROM OrleansMembershipVersionTable v LEFT JOIN OrleansMembershipTable m ON m.DeploymentId = v.DeploymentId
        AND m.Address = @Address AND m.Port = @Port AND m.Generation = @Generation
    WHERE v.DeploymentId = @DeploymentId;'),
('MembershipReadAllKey', 'SELECT v.DeploymentId, m.Address, m.Port, m.Generation, m.SiloName, m.HostName, m.Status, m.ProxyPort,
        m.SuspectTimes, m.StartTime, m.IAmAliveTime, v.Version
    FROM OrleansMembershipVersionTable v LEFT JOIN OrleansMembershipTable m ON m.DeploymentId = v.DeploymentId
    WHERE v.DeploymentId = @DeploymentId;'),
('InsertMembershipVersionKey', 'SET NOCOUNT ON;
    INSERT INTO OrleansMembershipVersionTable (DeploymentId) SELECT @DeploymentId
    WHERE NOT EXISTS (SELECT 1 FROM OrleansMembershipVersionTable WHERE DeploymentId = @DeploymentId);
    SELECT @@ROWCOUNT;'),
('UpdateIAmAlivetimeKey', 'UPDATE OrleansMembershipTable SET IAmAliveTime = @IAmAliveTime
    WHERE DeploymentId = @DeploymentId AND Address = @Address AND Port = @Port AND Generation = @Generation;'),
('InsertMembershipKey', 'SET NOCOUNT, XACT_ABORT ON;
    DECLARE @Done INT = 0;
    BEGIN TRANSACTION;
    UPDATE OrleansMembershipVersionTable SET Version = Version + 1 WHERE DeploymentId = @DeploymentId AND Version = @Version;
    IF @@ROWCOUNT > 0
    BEGIN
        INSERT INTO OrleansMembershipTable (DeploymentId, Address, Port, Generation, SiloName, HostName, Status, ProxyPort, StartTime, IAmAliveTime)
        SELECT @DeploymentId, @Address, @Port, @Generation, @SiloName, @HostName, @Status, @ProxyPort, @StartTime, @IAmAliveTime
        WHERE NOT EXISTS (SELECT 1 FROM OrleansMembershipTable
            WHERE DeploymentId = @DeploymentId AND Address = @Address AND Port = @Port AND Generation = @Generation);
        SET @Done = @@ROWCOUNT;
    END
    IF @Done > 0 COMMIT TRANSACTION ELSE ROLLBACK TRANSACTION;
    SELECT @Done;'),
('UpdateMembershipKey', 'SET NOCOUNT, XACT_ABORT ON;
    DECLARE @Done INT = 0;
    BEGIN TRANSACTION;
    UPDATE OrleansMembershipVersionTable SET Version = Version + 1 WHERE DeploymentId = @DeploymentId AND Version = @Version;
    IF @@ROWCOUNT > 0
    BEGIN
        UPDATE OrleansMembershipTable SET Status = @Status, SuspectTimes = @SuspectTimes, IAmAliveTime = @IAmAliveTime
        WHERE DeploymentId = @DeploymentId AND Address = @Address AND Port = @Port AND Generation = @Generation;
        SET @Done = @@ROWCOUNT;
    END
    IF @Done > 0 COMMIT TRANSACTION ELSE ROLLBACK TRANSACTION;
    SELECT @Done;'),
('DeleteMembershipTableEntriesKey', 'DELETE FROM OrleansMembershipTable WHERE DeploymentId = @DeploymentId;
    DELETE FROM OrleansMembershipVersionTable WHERE DeploymentId = @DeploymentId;');
GO
-- Reminders: Version is the reminder's etag.
INSERT INTO OrleansQuery (QueryKey, QueryText) VALUES
('ReadReminderRowsKey', 'SELECT GrainId, ReminderName, StartTime, Period, Version FROM OrleansRemindersTable
    WHERE ServiceId = @ServiceId AND GrainId = @GrainId;'),
('ReadRangeRows1Key', 'SELECT GrainId, ReminderName, StartTime, Period, Version FROM OrleansRemindersTable
    WHERE ServiceId = @ServiceId AND GrainHash > @BeginHash AND GrainHash <= @EndHash;'),
('ReadRangeRows2Key', 'SELECT GrainId, ReminderName, StartTime, Period, Version FROM OrleansRemindersTable
    WHERE ServiceId = @ServiceId AND (GrainHash > @BeginHash OR GrainHash <= @EndHash);'),
('ReadReminderRowKey', 'SELECT GrainId, ReminderName, StartTime, Period, Version FROM OrleansRemindersTable
    WHERE ServiceId = @ServiceId AND GrainId = @GrainId AND ReminderName = @ReminderName;'),
('UpsertReminderRowKey', 'SET NOCOUNT ON;
    UPDATE OrleansRemindersTable SET StartTime = @StartTime, Period = @Period, GrainHash = @GrainHash, Version = Version + 1
    WHERE ServiceId = @ServiceId AND GrainId = @GrainId AND ReminderName = @ReminderName;
    IF @@ROWCOUNT = 0
        INSERT INTO OrleansRemindersTable (ServiceId, GrainId, ReminderName, StartTime, Period, GrainHash, Version)
        VALUES (@ServiceId, @GrainId, @ReminderName, @StartTime, @Period, @GrainHash, 0);
    SELECT Version FROM OrleansRemindersTable WHERE ServiceId = @ServiceId AND GrainId = @GrainId AND ReminderName = @ReminderName;'),
('DeleteReminderRowKey', 'SET NOCOUNT ON;
    DELETE FROM OrleansRemindersTable
    WHERE ServiceId = @ServiceId AND GrainId = @GrainId AND ReminderName = @ReminderName AND Version = @Version;
    SELECT @@ROWCOUNT;'),
('DeleteReminderRowsKey', 'DELETE FROM OrleansRemindersTable WHERE ServiceId = @ServiceId;');
GO
-- Grain storage: Version is the state's etag; a write or clear from a stale version changes nothing
-- and answers that version again, which the provider reports as a conflict.
INSERT INTO OrleansQuery (QueryKey, QueryText) VALUES
('ReadFromStorageKey', 'SELECT PayloadBinary, PayloadXml, PayloadJson, Version FROM OrleansStorage
    WHERE GrainIdHash = @GrainIdHash AND GrainTypeHash = @GrainTypeHash AND GrainIdN0 = @GrainIdN0 AND GrainIdN1 = @GrainIdN1
        AND GrainTypeString = @GrainTypeString AND ServiceId = @ServiceId
        AND (GrainIdExtensionString = @GrainIdExtensionString OR (GrainIdExtensionString IS NULL AND @GrainIdExtensionString IS NULL));'),
('WriteToStorageKey', 'SET NOCOUNT ON;
    DECLARE @NewGrainStateVersion INT = @GrainStateVersion;
    IF @GrainStateVersion IS NOT NULL
    BEGIN
        UPDATE OrleansStorage SET PayloadBinary = @PayloadBinary, PayloadJson = @PayloadJson, PayloadXml = @PayloadXml, Version = Version + 1
        WHERE GrainIdHash = @GrainIdHash AND GrainTypeHash = @GrainTypeHash AND GrainIdN0 = @GrainIdN0 AND GrainIdN1 = @GrainIdN1
            AND GrainTypeString = @GrainTypeString AND ServiceId = @ServiceId
            AND (GrainIdExtensionString = @GrainIdExtensionString OR (GrainIdExtensionString IS NULL AND @GrainIdExtensionString IS NULL))
            AND Version = @GrainStateVersion;
        IF @@ROWCOUNT > 0 SET @NewGrainStateVersion = @GrainStateVersion + 1;
    END
    ELSE
    BEGIN
        INSERT INTO OrleansStorage (GrainIdHash, GrainIdN0, GrainIdN1, GrainTypeHash, GrainTypeString, GrainIdExtensionString, ServiceId,
            PayloadBinary, PayloadJson, PayloadXml, Version)
        SELECT @GrainIdHash, @GrainIdN0, @GrainIdN1, @GrainTypeHash, @GrainTypeString, @GrainIdExtensionString, @ServiceId,
            @PayloadBinary, @PayloadJson, @PayloadXml, 1
        WHERE NOT EXISTS (SELECT 1 FROM OrleansStorage
            WHERE GrainIdHash = @GrainIdHash AND GrainTypeHash = @GrainTypeHash AND GrainIdN0 = @GrainIdN0 AND GrainIdN1 = @GrainIdN1
                AND GrainTypeString = @GrainTypeString AND ServiceId = @ServiceId
                AND (GrainIdExtensionString = @GrainIdExtensionString OR (GrainIdExtensionString IS NULL AND @GrainIdExtensionString IS NULL)));
        IF @@ROWCOUNT > 0 SET @NewGrainStateVersion = 1;
    END
    SELECT @NewGrainStateVersion AS NewGrainStateVersion;'),
('ClearStorageKey', 'SET NOCOUNT ON;
    DECLARE @NewGrainStateVersion INT = @GrainStateVersion;
    UPDATE OrleansStorage SET PayloadBinary = NULL, PayloadJson = NULL, PayloadXml = NULL, Version = Version + 1
    WHERE GrainIdHash = @GrainIdHash AND GrainTypeHash = @GrainTypeHash AND GrainIdN0 = @GrainIdN0 AND GrainIdN1 = @GrainIdN1
        AND GrainTypeString = @GrainTypeString AND ServiceId = @ServiceId
        AND (GrainIdExtensionString = @GrainIdExtensionString OR (GrainIdExtensionString IS NULL AND @GrainIdExtensionString IS NULL))
        AND Version = @GrainStateVersion;
    IF @@ROWCOUNT > 0 SET @NewGrainStateVersion = @GrainStateVersion + 1;
    SELECT @NewGrainStateVersion AS NewGrainStateVersion;');
GO
