namespace Dorrevio.Net.DataAccess.Backups
{
    public static class BackupDataAccess
    {
        /// <summary>
        /// The AgentKey of the agent whose configuration made the backup.
        /// </summary>
        public static string GetAgentKeyForBackup(int backupId)
        {
            return Database.QueryFirst<string>(@"SELECT a.AgentKey FROM Backup b JOIN BackupConfiguration c ON c.BackupConfigurationId = b.BackupConfigurationId
                JOIN MachineAgent a ON a.ID = c.MachineAgentId WHERE b.ID = @backupId", new { backupId });
        }
    }
}
