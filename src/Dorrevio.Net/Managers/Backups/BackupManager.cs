using System;
using Dorrevio.Net.Managers.Authorization;

namespace Dorrevio.Net.Managers.Backups
{
    public class BackupManager
    {
        private readonly IAuthorizationManager _authorizationManager;

        public BackupManager(IAuthorizationManager authorizationManager)
        {
            _authorizationManager = authorizationManager;
        }

        public string GetAgentKeyForBackup(int backupId)
        {
            throw new NotImplementedException("issue 5");
        }
    }
}
