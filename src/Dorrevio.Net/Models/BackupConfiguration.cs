/*
 * Defines the backup configuration record, its schedule, and the details object that
 * BackupConfigurationManager assembles and the agent configuration file carries.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Dorrevio.Net.Models.BackupsAndRestores;

namespace Dorrevio.Net.Models
{
    /// <summary>
    /// BackupManager handles Manually, Hourly and Weekly explicitly. Daily runs through the default
    /// daily step.
    /// </summary>
    public enum Frequency
    {
        Manually,
        Hourly,
        Daily,
        Weekly
    }

    public class BackupConfiguration
    {
        public int BackupConfigurationId { get; set; }
        public int MachineAgentId { get; set; }
        public string BackupConfigurationName { get; set; }
        public bool IsActive { get; set; }
        public bool IsDeleted { get; set; }
        /// <summary>
        /// Keeps the attached agent out of serialized output, including the configuration file and
        /// its ETag.
        /// </summary>
        [JsonIgnore]
        public MachineAgent SourceMachine { get; set; }
    }

    public class BackupConfigurationSchedule
    {
        public int BackupConfigurationId { get; set; }
        public Frequency Frequency { get; set; }
        /// <summary>
        /// Not used for Hourly, whose slots count from midnight.
        /// </summary>
        public int StartTimeHour { get; set; }
        public int StartTimeMinute { get; set; }

        /// <summary>
        /// 0 is Sunday, as DayOfWeek counts.
        /// </summary>
        public int DayOfWeekId { get; set; }
        /// <summary>
        /// Read only for Hourly, where values below 1 count as 1.
        /// </summary>
        public int HourInterval { get; set; }
        /// <summary>
        /// Set by BackupManager, and null for Manually.
        /// </summary>
        public DateTime? NextScheduledRunTime { get; set; }
    }

    public class BackupConfigurationDetails
    {
        public BackupConfiguration Config { get; set; }
        public BackupConfigurationSchedule Schedule { get; set; }
        public List<BackupRestoreFile> Inclusions { get; set; }
        public List<BackupRestoreFile> Exclusions { get; set; }
        public EmailPreferences EmailPreferences { get; set; }
    }
}
