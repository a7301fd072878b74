CREATE TABLE IF NOT EXISTS User (
    ID INTEGER PRIMARY KEY,
    Username TEXT NOT NULL UNIQUE,
    Account TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS AgentFlavor (
    ID INTEGER PRIMARY KEY,
    Name TEXT NOT NULL UNIQUE
);
INSERT OR IGNORE INTO AgentFlavor (ID, Name) VALUES (1, 'Standard'), (2, 'Managed');

CREATE TABLE IF NOT EXISTS MachineAgent (
    ID INTEGER PRIMARY KEY,
    UserId INTEGER NOT NULL,
    AgentKey TEXT NOT NULL UNIQUE,
    MachineName TEXT,
    Architecture TEXT,
    OS TEXT,
    OSVersion TEXT,
    AgentVersion TEXT,
    RSAPublicKey TEXT,
    IpAddresses TEXT,
    Datacenter TEXT,
    Flavor INTEGER,
    Status TEXT NOT NULL,
    IsDisabled INTEGER NOT NULL DEFAULT 0,
    IsDeleted INTEGER NOT NULL DEFAULT 0,
    IsEncrypted INTEGER NOT NULL DEFAULT 0,
    VolumePasswordTaskId INTEGER,
    HostServerId TEXT,
    HostServerStatus TEXT,
    StorageLocation INTEGER NOT NULL DEFAULT 0,
    VaultUri TEXT,
    UseServiceNet INTEGER NOT NULL DEFAULT 0,
    UseFailoverUri INTEGER NOT NULL DEFAULT 0,
    LoggingLevel TEXT NOT NULL DEFAULT 'Info'
);

CREATE TABLE IF NOT EXISTS BackupConfiguration (
    BackupConfigurationId INTEGER PRIMARY KEY,
    MachineAgentId INTEGER NOT NULL,
    BackupConfigurationName TEXT NOT NULL,
    IsActive INTEGER NOT NULL DEFAULT 1,
    IsDeleted INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS Backup (
    ID INTEGER PRIMARY KEY,
    BackupConfigurationId INTEGER NOT NULL,
    State TEXT NOT NULL,
    StateChangeTime TEXT NOT NULL,
    StartedTime TEXT,
    EndedTime TEXT,
    FilesSearched INTEGER NOT NULL DEFAULT 0,
    BytesSearched INTEGER NOT NULL DEFAULT 0,
    FilesBackedUp INTEGER NOT NULL DEFAULT 0,
    BytesBackedUp INTEGER NOT NULL DEFAULT 0,
    SnapshotId INTEGER NOT NULL DEFAULT 0,
    ErrorCount INTEGER NOT NULL DEFAULT 0,
    ReasonCode TEXT,
    Diagnostics TEXT
);

CREATE TABLE IF NOT EXISTS BackupConfigurationSchedule (
    BackupConfigurationId INTEGER PRIMARY KEY,
    Frequency INTEGER NOT NULL,
    StartTimeHour INTEGER NOT NULL,
    StartTimeMinute INTEGER NOT NULL,
    DayOfWeekId INTEGER NOT NULL,
    HourInterval INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS BackupRestoreFile (
    BackupConfigurationId INTEGER NOT NULL,
    FilePath TEXT NOT NULL,
    FilePathEncoded TEXT,
    FileItemType INTEGER NOT NULL,
    IsExcluded INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS EmailPreferences (
    BackupConfigurationId INTEGER PRIMARY KEY,
    NotifyRecipients TEXT,
    NotifySuccess INTEGER NOT NULL,
    NotifyFailure INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS LogFile (
    RequestId TEXT PRIMARY KEY,
    MachineAgentId INTEGER NOT NULL,
    State TEXT NOT NULL,
    RequestedTime TEXT NOT NULL,
    StateChangeTime TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS Restore (
    ID INTEGER PRIMARY KEY,
    BackupConfigurationId INTEGER NOT NULL,
    State TEXT NOT NULL,
    StateChangeTime TEXT NOT NULL,
    StartedTime TEXT,
    EndedTime TEXT
);

CREATE TABLE IF NOT EXISTS Cleanup (
    ID INTEGER PRIMARY KEY,
    BackupConfigurationId INTEGER NOT NULL,
    State TEXT NOT NULL,
    StateChangeTime TEXT NOT NULL,
    StartedTime TEXT,
    EndedTime TEXT
);

-- Backups, restores and cleanups as the activity feed shows them; a backup's state is named as the agent's busy check reads it.
CREATE VIEW IF NOT EXISTS ActivityItem AS
SELECT x.ID AS EntityId, x.EntityType, x.CurrentState, x.StateChangeTime, x.StartedTime, x.EndedTime,
       c.BackupConfigurationId, c.BackupConfigurationName, c.IsDeleted AS IsActivityParentDeleted, a.ID AS MachineAgentId, a.MachineName, u.Account
FROM (
    SELECT ID, 'Backup' AS EntityType, CASE State WHEN 'Started' THEN 'StartScheduled' WHEN 'StartedManual' THEN 'StartRequested' WHEN 'PreparingToBackup' THEN 'Preparing' ELSE State END AS CurrentState,
           BackupConfigurationId, StateChangeTime, StartedTime, EndedTime FROM Backup
    UNION ALL SELECT ID, 'Restore', State, BackupConfigurationId, StateChangeTime, StartedTime, EndedTime FROM Restore
    UNION ALL SELECT ID, 'Cleanup', State, BackupConfigurationId, StateChangeTime, StartedTime, EndedTime FROM Cleanup
) x
JOIN BackupConfiguration c ON c.BackupConfigurationId = x.BackupConfigurationId
JOIN MachineAgent a ON a.ID = c.MachineAgentId
JOIN User u ON u.ID = a.UserId;
