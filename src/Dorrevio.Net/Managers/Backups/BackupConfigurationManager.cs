/*
 * Reads and writes backup configurations by passing calls through to static data-access classes.
 * Only the per-project listing is filtered, by the account the authorization manager returns.
 * Every read path turns each stored configuration into a BackupConfigurationDetails through
 * GetDetails. GetDetails attaches the machine agent, then fetches the schedule, inclusion files,
 * exclusion files and email preferences by configuration id. Writes return at most the data
 * layer's id and build no details.
 */
using System.Collections.Generic;
using System.Linq;
using Dorrevio.Net.DataAccess.Agents;
using Dorrevio.Net.DataAccess.BackupsAndRestores;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.BackupsAndRestores;

namespace Dorrevio.Net.Managers.Backups
{
    /// <summary>
    /// Contract for configuration reads and writes. ConfigurationManager builds agent configuration
    /// files through GetBackupConfigurationsForMachineAgent.
    /// </summary>
    public interface IBackupConfigurationManager
    {
        List<BackupConfigurationDetails> GetBackupConfigurationForCurrentProject();
        BackupConfigurationDetails GetBackupConfiguration(int backupConfigurationId);
        List<BackupConfigurationDetails> GetBackupConfigurationsForMachineAgent(int machineAgentId);
        int CreateBackupConfiguration(BackupConfiguration backupConfiguration);
        void UpdateBackupConfiguration(BackupConfiguration backupConfiguration);
        void SetBackupConfigurationFiles(int backupConfigurationId, IEnumerable<BackupRestoreFile> inclusions, IEnumerable<BackupRestoreFile> exclusions);
        int CreateBackupConfigurationSchedule(BackupConfigurationSchedule schedule);
        void UpdateBackupConfigurationSchedule(BackupConfigurationSchedule schedule);
        void InsertUpdateEmailPreferences(EmailPreferences emailPreferences);
        void UpdateActive(int backupConfigurationId, bool isActive);
        void DeleteBackupConfiguration(int backupConfigurationId);
    }

    public class BackupConfigurationManager : IBackupConfigurationManager
    {
        /// <summary>
        /// Used only by GetBackupConfigurationForCurrentProject, to get the account that scopes the
        /// listing.
        /// </summary>
        private readonly IAuthorizationManager _authorizationManager;

        public BackupConfigurationManager(IAuthorizationManager authorizationManager)
        {
            _authorizationManager = authorizationManager;
        }

        public List<BackupConfigurationDetails> GetBackupConfigurationForCurrentProject()
        {
            // Each configuration costs five more data-access calls in GetDetails, so n
            // configurations make 1 + 5n calls.
            return BackupConfigurationDataAccess.GetBackupConfigurationsForAccount(_authorizationManager.GetAuthorizedAccount()).Select(GetDetails).ToList();
        }

        public BackupConfigurationDetails GetBackupConfiguration(int backupConfigurationId)
        {
            var backupConfiguration = BackupConfigurationDataAccess.GetBackupConfiguration(backupConfigurationId);
            // A missing id gives null here, so GetDetails never receives null.
            return backupConfiguration == null ? null : GetDetails(backupConfiguration);
        }

        public List<BackupConfigurationDetails> GetBackupConfigurationsForMachineAgent(int machineAgentId)
        {
            return BackupConfigurationDataAccess.GetBackupConfigurationsForMachineAgent(machineAgentId).Select(GetDetails).ToList();
        }

        /// <summary>
        /// Changes the configuration it is given by setting SourceMachine. The GetFiles flag is
        /// false for inclusions and true for exclusions, the same convention
        /// SetBackupConfigurationFiles uses when writing.
        /// </summary>
        private static BackupConfigurationDetails GetDetails(BackupConfiguration backupConfiguration)
        {
            int id = backupConfiguration.BackupConfigurationId;
            backupConfiguration.SourceMachine = AgentDataAccess.GetMachineAgent(backupConfiguration.MachineAgentId);
            return new BackupConfigurationDetails
            {
                Config = backupConfiguration,
                Schedule = BackupConfigurationDataAccess.GetSchedule(id),
                Inclusions = BackupConfigurationDataAccess.GetFiles(id, false),
                Exclusions = BackupConfigurationDataAccess.GetFiles(id, true),
                EmailPreferences = BackupConfigurationDataAccess.GetEmailPreferences(id)
            };
        }

        public int CreateBackupConfiguration(BackupConfiguration backupConfiguration)
        {
            return BackupConfigurationDataAccess.InsertBackupConfiguration(backupConfiguration);
        }

        public void UpdateBackupConfiguration(BackupConfiguration backupConfiguration)
        {
            // Hands the whole configuration to the data-access update named for the name. The
            // active flag and deletion have their own calls.
            BackupConfigurationDataAccess.UpdateBackupConfigurationName(backupConfiguration);
        }

        public void SetBackupConfigurationFiles(int backupConfigurationId, IEnumerable<BackupRestoreFile> inclusions, IEnumerable<BackupRestoreFile> exclusions)
        {
            // Inclusions are passed exactly as given, null included. Only exclusions get a null
            // guard.
            BackupConfigurationDataAccess.SetFiles(backupConfigurationId, inclusions, false);
            // A null exclusions argument reaches SetFiles as an empty sequence.
            BackupConfigurationDataAccess.SetFiles(backupConfigurationId, exclusions ?? Enumerable.Empty<BackupRestoreFile>(), true);
        }

        public int CreateBackupConfigurationSchedule(BackupConfigurationSchedule schedule)
        {
            // Create and update share InsertUpdateSchedule. Create returns its int and
            // UpdateBackupConfigurationSchedule discards it.
            return BackupConfigurationDataAccess.InsertUpdateSchedule(schedule);
        }

        public void UpdateBackupConfigurationSchedule(BackupConfigurationSchedule schedule)
        {
            BackupConfigurationDataAccess.InsertUpdateSchedule(schedule);
        }

        public void InsertUpdateEmailPreferences(EmailPreferences emailPreferences)
        {
            BackupConfigurationDataAccess.InsertUpdateEmailPreferences(emailPreferences);
        }

        public void UpdateActive(int backupConfigurationId, bool isActive)
        {
            BackupConfigurationDataAccess.UpdateActive(backupConfigurationId, isActive);
        }

        public void DeleteBackupConfiguration(int backupConfigurationId)
        {
            BackupConfigurationDataAccess.DeleteBackupConfiguration(backupConfigurationId);
        }
    }
}
