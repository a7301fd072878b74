/*
 * Maps the activity queries onto the request's account. GetActivity takes its account from the
 * active login ticket through AuthorizationManager. The item lookups pass the fixed entity types
 * "Backup", "Restore" and "Cleanup" to ActivityDataAccess.
 */
using System.Collections.Generic;
using Dorrevio.Net.DataAccess.Backups;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Models.Activity;

namespace Dorrevio.Net.Managers.Activity
{
    public interface IActivityManager
    {
        List<ActivityItem> GetActivity();
        ActivityItem GetActivityItemForBackup(int backupId);
        ActivityItem GetActivityItemForRestore(int restoreId);
        ActivityItem GetActivityItemForCleanup(int cleanupId);
        List<ActivityItem> GetBackupActivity(int backupConfigurationId);
    }

    public class ActivityManager : IActivityManager
    {
        /// <summary>
        /// Its own instance is enough, since the ticket it reads lives in static LoginTicketManager
        /// state.
        /// </summary>
        private readonly IAuthorizationManager _authorizationManager = new AuthorizationManager();

        public List<ActivityItem> GetActivity()
        {
            // With no active ticket the account is null, and the query returns an empty list.
            return ActivityDataAccess.GetActivityForAccount(_authorizationManager.GetAuthorizedAccount());
        }

        public ActivityItem GetActivityItemForBackup(int backupId)
        {
            return ActivityDataAccess.GetActivityItem("Backup", backupId);
        }

        public ActivityItem GetActivityItemForRestore(int restoreId)
        {
            return ActivityDataAccess.GetActivityItem("Restore", restoreId);
        }

        public ActivityItem GetActivityItemForCleanup(int cleanupId)
        {
            return ActivityDataAccess.GetActivityItem("Cleanup", cleanupId);
        }

        public List<ActivityItem> GetBackupActivity(int backupConfigurationId)
        {
            return ActivityDataAccess.GetActivityForBackupConfiguration(backupConfigurationId);
        }

        public List<ActivityItem> GetSystemActivity(int machineAgentId)
        {
            return ActivityDataAccess.GetActivityForMachineAgent(machineAgentId);
        }
    }
}
