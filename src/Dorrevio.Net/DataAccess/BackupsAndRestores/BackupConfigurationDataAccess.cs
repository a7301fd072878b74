/*
 * Runs the SQL for backup configurations and the rows keyed by their id: include and exclude file
 * lists, one schedule, and email preferences. Deletion only sets a flag, so the dependent rows
 * stay in place. Schedule and preferences are written as whole rows with INSERT OR REPLACE, and
 * file lists are replaced wholesale per include or exclude kind.
 */
using System.Collections.Generic;
using System.Linq;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.BackupsAndRestores;

namespace Dorrevio.Net.DataAccess.BackupsAndRestores
{
    public static class BackupConfigurationDataAccess
    {
        /// <summary>
        /// Joins agent and user so account filters work. Configurations whose agent or user row is
        /// missing are not returned.
        /// </summary>
        private const string SelectBackupConfiguration = "SELECT c.* FROM BackupConfiguration c JOIN MachineAgent a ON a.ID = c.MachineAgentId JOIN User u ON u.ID = a.UserId ";

        public static BackupConfiguration GetBackupConfiguration(int backupConfigurationId)
        {
            // Deleted configurations are returned too; only the list queries filter on IsDeleted.
            return Database.QueryFirst<BackupConfiguration>(SelectBackupConfiguration + "WHERE c.BackupConfigurationId = @backupConfigurationId", new { backupConfigurationId });
        }

        public static List<BackupConfiguration> GetBackupConfigurationsForAccount(string account)
        {
            return Database.Query<BackupConfiguration>(SelectBackupConfiguration + "WHERE u.Account = @account AND c.IsDeleted = 0", new { account });
        }

        public static List<BackupConfiguration> GetBackupConfigurationsForMachineAgent(int machineAgentId)
        {
            return Database.Query<BackupConfiguration>(SelectBackupConfiguration + "WHERE c.MachineAgentId = @machineAgentId AND c.IsDeleted = 0", new { machineAgentId });
        }

        public static int InsertBackupConfiguration(BackupConfiguration backupConfiguration)
        {
            // Returns the new BackupConfigurationId. IsDeleted takes the table default.
            return Database.QueryFirst<int>("INSERT INTO BackupConfiguration (MachineAgentId, BackupConfigurationName, IsActive) VALUES (@MachineAgentId, @BackupConfigurationName, @IsActive) RETURNING BackupConfigurationId", backupConfiguration);
        }

        public static void UpdateBackupConfigurationName(BackupConfiguration backupConfiguration)
        {
            Database.Execute("UPDATE BackupConfiguration SET BackupConfigurationName = @BackupConfigurationName WHERE BackupConfigurationId = @BackupConfigurationId", backupConfiguration);
        }

        public static void UpdateActive(int backupConfigurationId, bool isActive)
        {
            Database.Execute("UPDATE BackupConfiguration SET IsActive = @isActive WHERE BackupConfigurationId = @backupConfigurationId", new { backupConfigurationId, isActive });
        }

        public static void DeleteBackupConfiguration(int backupConfigurationId)
        {
            // Soft delete: the row, its files, schedule and preferences remain.
            Database.Execute("UPDATE BackupConfiguration SET IsDeleted = 1 WHERE BackupConfigurationId = @backupConfigurationId", new { backupConfigurationId });
        }

        public static List<BackupRestoreFile> GetFiles(int backupConfigurationId, bool isExcluded)
        {
            // isExcluded selects the exclude list when true and the include list when false.
            return Database.Query<BackupRestoreFile>("SELECT * FROM BackupRestoreFile WHERE BackupConfigurationId = @backupConfigurationId AND IsExcluded = @isExcluded", new { backupConfigurationId, isExcluded });
        }

        public static void SetFiles(int backupConfigurationId, IEnumerable<BackupRestoreFile> files, bool isExcluded)
        {
            // Only rows of the same kind are cleared first, so setting the include list leaves the
            // exclude list untouched.
            Database.Execute("DELETE FROM BackupRestoreFile WHERE BackupConfigurationId = @backupConfigurationId AND IsExcluded = @isExcluded", new { backupConfigurationId, isExcluded });
            // Dapper runs the insert once per element. An empty sequence inserts nothing, which
            // leaves the list empty.
            Database.Execute("INSERT INTO BackupRestoreFile (BackupConfigurationId, FilePath, FilePathEncoded, FileItemType, IsExcluded) VALUES (@backupConfigurationId, @FilePath, @FilePathEncoded, @FileItemType, @isExcluded)",
                files.Select(f => new { backupConfigurationId, f.FilePath, f.FilePathEncoded, f.FileItemType, isExcluded }));
        }

        public static BackupConfigurationSchedule GetSchedule(int backupConfigurationId)
        {
            // Null when the configuration has no schedule.
            return Database.QueryFirst<BackupConfigurationSchedule>("SELECT * FROM BackupConfigurationSchedule WHERE BackupConfigurationId = @backupConfigurationId", new { backupConfigurationId });
        }

        public static int InsertUpdateSchedule(BackupConfigurationSchedule schedule)
        {
            // When a unique key conflicts, SQLite deletes the old row and inserts this one, so
            // every column comes from the argument. The configuration id is echoed back.
            return Database.QueryFirst<int>(@"INSERT OR REPLACE INTO BackupConfigurationSchedule (BackupConfigurationId, Frequency, StartTimeHour, StartTimeMinute, DayOfWeekId, HourInterval)
                VALUES (@BackupConfigurationId, @Frequency, @StartTimeHour, @StartTimeMinute, @DayOfWeekId, @HourInterval) RETURNING BackupConfigurationId", schedule);
        }

        public static EmailPreferences GetEmailPreferences(int backupConfigurationId)
        {
            return Database.QueryFirst<EmailPreferences>("SELECT * FROM EmailPreferences WHERE BackupConfigurationId = @backupConfigurationId", new { backupConfigurationId });
        }

        public static void InsertUpdateEmailPreferences(EmailPreferences emailPreferences)
        {
            // Replaces all three settings at once, as InsertUpdateSchedule does.
            Database.Execute("INSERT OR REPLACE INTO EmailPreferences (BackupConfigurationId, NotifyRecipients, NotifySuccess, NotifyFailure) VALUES (@BackupConfigurationId, @NotifyRecipients, @NotifySuccess, @NotifyFailure)", emailPreferences);
        }
    }
}
