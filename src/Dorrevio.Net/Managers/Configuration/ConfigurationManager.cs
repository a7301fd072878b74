using System;
using System.Linq;
using Dorrevio.Net.DataAccess.Agents;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudFiles;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Configuration;

namespace Dorrevio.Net.Managers.Configuration
{
    public class ConfigurationManager
    {
        private readonly IAuthorizationManager _authorizationManager;

        public ConfigurationManager(IAuthorizationManager authorizationManager)
        {
            _authorizationManager = authorizationManager;
        }

        /// <summary>
        /// Makes the agent's vault in its storage location and keeps the vault's URI and location on the agent.
        /// </summary>
        public void CreateVaultIfDoesntExist(MachineAgent machineAgent)
        {
            var storageUrl = GetStorageUrl(machineAgent);
            machineAgent.VaultUri = CloudFilesApi.CreateContainer(storageUrl.PublicUrl, "z_DO_NOT_DELETE_CloudBackup_" + machineAgent.AgentKey);
            AgentDataAccess.UpdateMachineAgent(machineAgent);
        }

        private static CloudFilesStorageUrl GetStorageUrl(MachineAgent machineAgent)
        {
            return GallerelIdentity.GetStorageUrls(GallerelIdentity.GetUser(machineAgent.Username)).First(u => u.Region == machineAgent.StorageLocation.ToString());
        }

        public ConfigurationFile GetConfigurationFile(string agentKey)
        {
            throw new NotImplementedException("issue 5");
        }

        public string ComputeETag(ConfigurationFile configurationFile)
        {
            throw new NotImplementedException("issue 5");
        }

        public void SetLoggingLevel(AgentLoggingLevel agentLoggingLevel)
        {
            throw new NotImplementedException("issue 5");
        }

        public AgentLoggingLevel GetLoggingLevel(string agentKey)
        {
            throw new NotImplementedException("issue 5");
        }
    }
}
