/*
 * Runs the SQL for backup rows and their reports. Every read joins configuration, agent and user,
 * so results can be filtered by account or storage location and carry machine names. State changes
 * stamp StateChangeTime with the current UTC time. IsReported lets a caller detect a report that
 * is already stored before writing it with UpdateBackupReport.
 */
using System;
using System.Collections.Generic;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Backups;

namespace Dorrevio.Net.DataAccess.Backups
{
    public static class BackupDataAccess
    {
        /// <summary>
        /// Inner joins drop any backup whose configuration, agent or user row is missing. The
        /// trailing space lets WHERE be appended.
        /// </summary>
        private const string FromBackup = @"FROM Backup b JOIN BackupConfiguration c ON c.BackupConfigurationId = b.BackupConfigurationId
            JOIN MachineAgent a ON a.ID = c.MachineAgentId JOIN User u ON u.ID = a.UserId ";
        private const string SelectBackup = "SELECT b.*, a.MachineName AS SourceMachine " + FromBackup;
        /// <summary>
        /// Summaries expose StartedTime under the name ScheduledTime.
        /// </summary>
        private const string SelectBackupSummary = "SELECT b.ID AS BackupId, b.BackupConfigurationId, c.BackupConfigurationName, a.ID AS MachineAgentId, a.MachineName, b.StartedTime AS ScheduledTime, b.EndedTime, b.SnapshotId " + FromBackup;
        /// <summary>
        /// A backup counts as completed when it is either 'Completed' or 'CompletedWithErrors'.
        /// </summary>
        private const string Completed = "b.State IN ('Completed', 'CompletedWithErrors')";

        public static Backup GetBackup(int backupId)
        {
            return Database.QueryFirst<Backup>(SelectBackup + "WHERE b.ID = @backupId", new { backupId });
        }

        public static Backup GetBackup(int backupId, StorageLocation storageLocation)
        {
            // Returns null when the backup's agent uses another storage location.
            return Database.QueryFirst<Backup>(SelectBackup + "WHERE b.ID = @backupId AND a.StorageLocation = @storageLocation", new { backupId, storageLocation });
        }

        public static Backup GetCompletedBackup(int backupId)
        {
            return Database.QueryFirst<Backup>(SelectBackup + "WHERE b.ID = @backupId AND " + Completed, new { backupId });
        }

        public static List<Backup> GetCompletedBackups(int backupConfigurationId)
        {
            // Highest id first.
            return Database.Query<Backup>(SelectBackup + "WHERE b.BackupConfigurationId = @backupConfigurationId AND " + Completed + " ORDER BY b.ID DESC", new { backupConfigurationId });
        }

        public static List<RestorableBackup> GetRestorableBackups(string account)
        {
            // A NULL or 0 SnapshotId fails "> 0", so backups without a snapshot are left out.
            return Database.Query<RestorableBackup>(SelectBackupSummary + "WHERE u.Account = @account AND b.SnapshotId > 0 AND " + Completed, new { account });
        }

        public static List<MissedBackup> GetMissedBackups(string account)
        {
            return Database.Query<MissedBackup>(SelectBackupSummary + "WHERE u.Account = @account AND b.State = 'MissedBackup' AND b.EndedTime IS NOT NULL", new { account });
        }

        public static int InsertBackup(int backupConfigurationId, Backup.BackupState state)
        {
            // StartedTime and StateChangeTime get the same moment. The new id is returned.
            return Database.QueryFirst<int>("INSERT INTO Backup (BackupConfigurationId, State, StateChangeTime, StartedTime) VALUES (@backupConfigurationId, @state, @now, @now) RETURNING ID",
                new { backupConfigurationId, state = state.ToString(), now = DateTime.UtcNow });
        }

        /// <summary>
        /// Moves the backup to the state; with onlyFromStart, only a backup that has just started.
        /// </summary>
        public static void UpdateBackupState(int backupId, Backup.BackupState state, bool onlyFromStart)
        {
            // With onlyFromStart false, "@onlyFromStart = 0" holds and any state is overwritten.
            // With it true, a backup already 'Completed' stays unchanged. No row count is
            // returned, so the caller cannot tell which case happened.
            Database.Execute("UPDATE Backup SET State = @state, StateChangeTime = @now WHERE ID = @backupId AND (@onlyFromStart = 0 OR State IN ('Started', 'StartedManual'))",
                new { backupId, state = state.ToString(), now = DateTime.UtcNow, onlyFromStart });
        }

        public static void UpdateBackupReport(Backup backup)
        {
            // StateChangeTime is always reset to now. BackupConfigurationId is not changed.
            Database.Execute(@"UPDATE Backup SET State = @state, StateChangeTime = @now, StartedTime = @StartedTime, EndedTime = @EndedTime, FilesSearched = @FilesSearched, BytesSearched = @BytesSearched,
                FilesBackedUp = @FilesBackedUp, BytesBackedUp = @BytesBackedUp, SnapshotId = @SnapshotId, ErrorCount = @ErrorCount, ReasonCode = @ReasonCode, Diagnostics = @Diagnostics WHERE ID = @ID",
                new { backup.ID, state = backup.State.ToString(), now = DateTime.UtcNow, backup.StartedTime, backup.EndedTime, backup.FilesSearched, backup.BytesSearched,
                    backup.FilesBackedUp, backup.BytesBackedUp, backup.SnapshotId, backup.ErrorCount, backup.ReasonCode, backup.Diagnostics });
        }

        /// <summary>
        /// True when the backup already has its report, or another backup of its configuration was reported with the same start time and state.
        /// </summary>
        public static bool IsReported(Backup backup)
        {
            // Only rows with an EndedTime count. For example, backup 7 with no EndedTime is still
            // reported if backup 5 of the same configuration, with the same StartedTime and State,
            // has ended.
            return Database.QueryFirst<bool>(@"SELECT EXISTS (SELECT 1 FROM Backup WHERE EndedTime IS NOT NULL AND (ID = @ID
                OR (BackupConfigurationId = @BackupConfigurationId AND StartedTime = @StartedTime AND State = @state)))",
                new { backup.ID, backup.BackupConfigurationId, backup.StartedTime, state = backup.State.ToString() });
        }

        public static string GetAgentKeyForBackup(int backupId)
        {
            // Null when the backup is missing or one of its joined rows is absent.
            return Database.QueryFirst<string>("SELECT a.AgentKey " + FromBackup + "WHERE b.ID = @backupId", new { backupId });
        }

        public static string GetAgentKeyForBackupConfiguration(int backupConfigurationId)
        {
            // This query does not join User and does not filter on IsDeleted.
            return Database.QueryFirst<string>("SELECT a.AgentKey FROM BackupConfiguration c JOIN MachineAgent a ON a.ID = c.MachineAgentId WHERE c.BackupConfigurationId = @backupConfigurationId", new { backupConfigurationId });
        }
    }
}
