/*
 * Manages an agent's vault container and builds the configuration file the agent downloads. Both
 * jobs look up the agent owner's storage URLs from the identity service and take the one whose
 * region matches StorageLocation. CreateVaultIfDoesntExist saves VaultUri, and
 * GetConfigurationFile depends on it, deriving the ServiceNet URI from it. ComputeETag hashes the
 * serialized file so unchanged configurations give the same tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Dorrevio.Net.DataAccess.Agents;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudFiles;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Backups;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Configuration;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.Managers.Configuration
{
    public class ConfigurationManager
    {
        private readonly IAuthorizationManager _authorizationManager;

        public ConfigurationManager(IAuthorizationManager authorizationManager)
        {
            _authorizationManager = authorizationManager;
        }

        public void CreateVaultIfDoesntExist(MachineAgent machineAgent)
        {
            var storageUrl = GetStorageUrl(machineAgent);
            // The container name is a fixed prefix plus the agent key. The returned URI is saved
            // on the agent row.
            machineAgent.VaultUri = CloudFilesApi.CreateContainer(storageUrl.PublicUrl, "z_DO_NOT_DELETE_CloudBackup_" + machineAgent.AgentKey);
            AgentDataAccess.UpdateMachineAgent(machineAgent);
        }

        private static CloudFilesStorageUrl GetStorageUrl(MachineAgent machineAgent)
        {
            // The region match is exact and case-sensitive, so StorageLocation.LON needs Region
            // "LON". First throws InvalidOperationException when no region matches.
            return GallerelIdentity.GetStorageUrls(GallerelIdentity.GetUser(machineAgent.Username)).First(u => u.Region == machineAgent.StorageLocation.ToString());
        }

        /// <summary>
        /// The agent's vault (ServiceNet first where the agent uses it, the public URI as failover, or the other way round),
        /// its backup configurations and its logging level.
        /// </summary>
        public ConfigurationFile GetConfigurationFile(string agentKey)
        {
            var machineAgent = AgentDataAccess.GetMachineAgent(agentKey);
            // An agent belonging to another account is reported the same way as a missing agent.
            if (machineAgent == null || machineAgent.Account != _authorizationManager.GetAuthorizedAccount())
            {
                throw new DorrevioException(ERROR_CODE.DATABASE_USER_NOT_FOUND, "No agent for this key");
            }
            var storageUrl = GetStorageUrl(machineAgent);
            // Swaps the public prefix for the ServiceNet one. With PublicUrl P and ServiceNetUrl
            // S, a VaultUri of P + "/c" becomes S + "/c". This needs VaultUri to start with
            // PublicUrl.
            string serviceNetUri = storageUrl.ServiceNetUrl + machineAgent.VaultUri.Substring(storageUrl.PublicUrl.Length);
            return new ConfigurationFile
            {
                Volumes = new List<VolumeConfiguration>
                {
                    new VolumeConfiguration
                    {
                        // UseServiceNet decides which of the two URIs is primary. The other
                        // becomes the failover.
                        Uri = machineAgent.UseServiceNet ? serviceNetUri : machineAgent.VaultUri,
                        FailoverUri = machineAgent.UseServiceNet ? machineAgent.VaultUri : serviceNetUri
                    }
                },
                BackupConfigurations = new BackupConfigurationManager(_authorizationManager).GetBackupConfigurationsForMachineAgent(machineAgent.ID),
                LoggingLevel = GetLoggingLevel(agentKey).TheLoggingLevel
            };
        }

        public string ComputeETag(ConfigurationFile configurationFile)
        {
            // The result is a quoted, uppercase hex SHA-256 of the JSON: 64 characters inside two
            // quotes. SourceMachine is JsonIgnore, so it never affects the tag.
            return "\"" + Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(configurationFile))) + "\"";
        }

        public void SetLoggingLevel(AgentLoggingLevel agentLoggingLevel)
        {
            AgentDataAccess.SetLoggingLevel(agentLoggingLevel);
        }

        public AgentLoggingLevel GetLoggingLevel(string agentKey)
        {
            return AgentDataAccess.GetLoggingLevel(agentKey);
        }
    }
}
