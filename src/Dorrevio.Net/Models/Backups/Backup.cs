/*
 * Defines the backup record that stores agent reports, its states, and the rows for restorable and
 * missed backups. BackupManager fills Backup from reports through Copy and ToBackup. Copy only
 * fills properties whose names and types match the report's, and the rest are set by hand.
 */
using System;

namespace Dorrevio.Net.Models.Backups
{
    public enum BackupAction
    {
        Start,
        Stop
    }

    public enum AgentErrorCode
    {
        Backup_Cancelled
    }

    public class Backup
    {
        /// <summary>
        /// ToBackup casts reported numbers into this enum, so the member order fixes their meaning:
        /// Started is 0 and Stopped is 9. Reordering changes how reports are read.
        /// </summary>
        public enum BackupState
        {
            Started,
            StartedManual,
            Queued,
            PreparingToBackup,
            InProgress,
            Completed,
            CompletedWithErrors,
            Failed,
            MissedBackup,
            Stopped
        }

        public int ID { get; set; }
        public int BackupConfigurationId { get; set; }

        public string SourceMachine { get; set; }
        public BackupState State { get; set; }
        public DateTime StateChangeTime { get; set; }
        public DateTime? StartedTime { get; set; }
        public DateTime? EndedTime { get; set; }
        public long FilesSearched { get; set; }
        public long BytesSearched { get; set; }
        public long FilesBackedUp { get; set; }
        public long BytesBackedUp { get; set; }
        public long SnapshotId { get; set; }
        /// <summary>
        /// Errors.Count from the report, or 0 when there are no Errors.
        /// </summary>
        public int ErrorCount { get; set; }
        public string ReasonCode { get; set; }
        public string Diagnostics { get; set; }
    }

    /// <summary>
    /// Returned for the authorized account by GetBackupsAvailableForRestore.
    /// </summary>
    public class RestorableBackup
    {
        public int BackupId { get; set; }
        public int BackupConfigurationId { get; set; }
        public string BackupConfigurationName { get; set; }
        public int MachineAgentId { get; set; }
        public string MachineName { get; set; }
        public DateTime EndedTime { get; set; }
        public long SnapshotId { get; set; }
    }

    /// <summary>
    /// Returned for the authorized account by GetMissedBackups.
    /// </summary>
    public class MissedBackup
    {
        public int BackupId { get; set; }
        public int BackupConfigurationId { get; set; }
        public string BackupConfigurationName { get; set; }
        public int MachineAgentId { get; set; }
        public string MachineName { get; set; }
        public DateTime ScheduledTime { get; set; }
    }
}
