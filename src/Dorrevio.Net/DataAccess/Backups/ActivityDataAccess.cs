/*
 * Reads activity items by account, backup configuration or machine agent, newest state change
 * first. A single item is found by entity type and id, and ActivityManager supplies the type
 * strings.
 */
using System.Collections.Generic;
using Dorrevio.Net.Models.Activity;

namespace Dorrevio.Net.DataAccess.Backups
{
    public static class ActivityDataAccess
    {
        /// <summary>
        /// Ends in "WHERE " so each method only appends its condition.
        /// </summary>
        private const string SelectActivity = "SELECT * FROM ActivityItem WHERE ";
        private const string Newest = " ORDER BY StateChangeTime DESC";

        public static List<ActivityItem> GetActivityForAccount(string account)
        {
            return Database.Query<ActivityItem>(SelectActivity + "Account = @account" + Newest, new { account });
        }

        public static List<ActivityItem> GetActivityForBackupConfiguration(int backupConfigurationId)
        {
            return Database.Query<ActivityItem>(SelectActivity + "BackupConfigurationId = @backupConfigurationId" + Newest, new { backupConfigurationId });
        }

        public static List<ActivityItem> GetActivityForMachineAgent(int machineAgentId)
        {
            return Database.Query<ActivityItem>(SelectActivity + "MachineAgentId = @machineAgentId" + Newest, new { machineAgentId });
        }

        public static ActivityItem GetActivityItem(string entityType, int entityId)
        {
            // Takes the first matching row; this query has no ordering.
            return Database.QueryFirst<ActivityItem>(SelectActivity + "EntityType = @entityType AND EntityId = @entityId", new { entityType, entityId });
        }
    }
}
