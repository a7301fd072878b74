/*
 * Handles backup records and works out when a schedule should next run. Agents send reports as
 * BackupReportViewModel, and ToBackup maps each one to a Backup. That mapping is used both to
 * check for duplicates and to store the report. StopBackup stores the report first, then posts a
 * StopBackup message on the agent's RSE channel, found by the agent key looked up from the backup
 * id. Listings of restorable and missed backups are scoped to the authorized account.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Dorrevio.Net.DataAccess.Backups;
using Dorrevio.Net.ExternalAPIs.RSE;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Services.Extensions;
using Dorrevio.Net.ViewModels.Backups;

namespace Dorrevio.Net.Managers.Backups
{
    public class BackupManager
    {
        private readonly IAuthorizationManager _authorizationManager;

        public BackupManager(IAuthorizationManager authorizationManager)
        {
            _authorizationManager = authorizationManager;
        }

        /// <summary>
        /// Sets the schedule's next run time, the first after utcNow: none when run by hand; hourly every HourInterval hours
        /// from midnight at StartTimeMinute; daily at StartTimeHour:StartTimeMinute; weekly at that time on DayOfWeekId.
        /// </summary>
        public BackupConfigurationSchedule GetActiveBackupConfigurationScheduleTime(BackupConfigurationSchedule schedule, DateTime utcNow)
        {
            if (schedule == null)
            {
                return null;
            }
            // The default candidate is today at StartTimeHour:StartTimeMinute with a one-day step.
            // Daily has no case of its own and uses these defaults.
            DateTime next = utcNow.Date.AddHours(schedule.StartTimeHour).AddMinutes(schedule.StartTimeMinute);
            TimeSpan interval = TimeSpan.FromDays(1);
            switch (schedule.Frequency)
            {
                case Frequency.Manually:
                    schedule.NextScheduledRunTime = null;
                    return schedule;
                case Frequency.Hourly:
                    // Hourly ignores StartTimeHour and counts slots from midnight of utcNow's date
                    // at StartTimeMinute.
                    next = utcNow.Date.AddMinutes(schedule.StartTimeMinute);
                    // Math.Max keeps the step at least one hour, so an HourInterval of 0 or less
                    // cannot stall the loop below. For example, 0 becomes 1.
                    interval = TimeSpan.FromHours(Math.Max(1, schedule.HourInterval));
                    break;
                case Frequency.Weekly:
                    // Moves forward to the target weekday. With utcNow a Wednesday (3) and
                    // DayOfWeekId 1, (1 - 3 + 7) % 7 = 5 days later, which is Monday. If it is
                    // already that weekday and the time has passed, the loop adds a week.
                    next = next.AddDays((schedule.DayOfWeekId - (int)utcNow.DayOfWeek + 7) % 7);
                    interval = TimeSpan.FromDays(7);
                    break;
            }
            // Steps until the time is strictly after utcNow, so a slot equal to now is skipped.
            // Example: hourly, interval 3, minute 15, now 10:20 goes 00:15, 03:15, 06:15, 09:15
            // and ends at 12:15.
            while (next <= utcNow)
            {
                next += interval;
            }
            schedule.NextScheduledRunTime = next;
            return schedule;
        }

        public Backup GetBackup(int backupId)
        {
            return BackupDataAccess.GetBackup(backupId);
        }

        /// <summary>
        /// The backup when its agent keeps its vault in that datacenter, else null.
        /// </summary>
        public Backup GetBackup(int backupId, string datacenter)
        {
            // Parsing ignores case, and numeric strings such as "2" also parse. A value that does
            // not parse returns null without a query.
            return Enum.TryParse(datacenter, true, out StorageLocation storageLocation) ? BackupDataAccess.GetBackup(backupId, storageLocation) : null;
        }

        public int InsertBackup(int backupConfigurationId, Backup.BackupState state)
        {
            return BackupDataAccess.InsertBackup(backupConfigurationId, state);
        }

        public void UpdateBackupState(int backupId, Backup.BackupState state)
        {
            // The same call as UpdateQueuedBackupState, with the flag off.
            BackupDataAccess.UpdateBackupState(backupId, state, false);
        }

        /// <summary>
        /// Queues a backup that has just started; a later state is kept.
        /// </summary>
        public void UpdateQueuedBackupState(int backupId, Backup.BackupState state)
        {
            BackupDataAccess.UpdateBackupState(backupId, state, true);
        }

        public void CompleteBackup(BackupReportViewModel report)
        {
            BackupDataAccess.UpdateBackupReport(ToBackup(report));
        }

        public void StopBackup(BackupReportViewModel report)
        {
            CompleteBackup(report);
            // The report is stored before the agent is told. The payload is a one-property object,
            // for example {"BackupId":42}.
            RSEService.Post(GetAgentKeyForBackup(report.BackupId), "StopBackup", JsonSerializer.Serialize(new { report.BackupId }));
        }

        public bool IsDuplicateReport(BackupReportViewModel report)
        {
            // Uses the same mapping as CompleteBackup, so both compare the same fields.
            return BackupDataAccess.IsReported(ToBackup(report));
        }

        private static Backup ToBackup(BackupReportViewModel report)
        {
            // Copy fills properties of the same name and an assignable type. ID and State are set
            // by hand because the report names them differently.
            var backup = report.Copy<Backup>();
            backup.ID = report.BackupId;
            // A numeric cast, so report values follow BackupState order: 5 is Completed and 9 is
            // Stopped.
            backup.State = (Backup.BackupState)report.CurrentState;
            // With no Errors, the count is 0 and the reason code and diagnostics stay null.
            backup.ErrorCount = report.Errors?.Count ?? 0;
            backup.ReasonCode = report.Errors?.ReasonCode;
            backup.Diagnostics = report.Errors?.Diagnostics;
            return backup;
        }

        public List<Backup> GetCompletedBackups(int backupConfigurationId)
        {
            return BackupDataAccess.GetCompletedBackups(backupConfigurationId);
        }

        public Backup GetCompletedBackupReport(int backupId)
        {
            return BackupDataAccess.GetCompletedBackup(backupId);
        }

        public List<RestorableBackup> GetBackupsAvailableForRestore()
        {
            return BackupDataAccess.GetRestorableBackups(_authorizationManager.GetAuthorizedAccount());
        }

        public List<MissedBackup> GetMissedBackups()
        {
            return BackupDataAccess.GetMissedBackups(_authorizationManager.GetAuthorizedAccount());
        }

        /// <summary>
        /// This key addresses the agent's RSE channel in StopBackup.
        /// </summary>
        public string GetAgentKeyForBackup(int backupId)
        {
            return BackupDataAccess.GetAgentKeyForBackup(backupId);
        }

        public string GetAgentKeyForBackupConfiguration(int backupConfigurationId)
        {
            return BackupDataAccess.GetAgentKeyForBackupConfiguration(backupConfigurationId);
        }
    }
}
