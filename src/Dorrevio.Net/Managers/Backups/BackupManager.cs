using System;
using Dorrevio.Net.DataAccess.Backups;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Backups;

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
            DateTime next = utcNow.Date.AddHours(schedule.StartTimeHour).AddMinutes(schedule.StartTimeMinute);
            TimeSpan interval = TimeSpan.FromDays(1);
            switch (schedule.Frequency)
            {
                case Frequency.Manually:
                    schedule.NextScheduledRunTime = null;
                    return schedule;
                case Frequency.Hourly:
                    next = utcNow.Date.AddMinutes(schedule.StartTimeMinute);
                    interval = TimeSpan.FromHours(Math.Max(1, schedule.HourInterval));
                    break;
                case Frequency.Weekly:
                    next = next.AddDays((schedule.DayOfWeekId - (int)utcNow.DayOfWeek + 7) % 7);
                    interval = TimeSpan.FromDays(7);
                    break;
            }
            while (next <= utcNow)
            {
                next += interval;
            }
            schedule.NextScheduledRunTime = next;
            return schedule;
        }

        public Backup GetBackup(int backupId, string datacenter)
        {
            throw new NotImplementedException("issue 6");
        }

        public string GetAgentKeyForBackup(int backupId)
        {
            return BackupDataAccess.GetAgentKeyForBackup(backupId);
        }
    }
}
