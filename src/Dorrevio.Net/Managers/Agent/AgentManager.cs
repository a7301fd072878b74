using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dorrevio.Net.DataAccess.Agents;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudServers;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.DorrevioSystem;
using Dorrevio.Net.Models.RSE;

namespace Dorrevio.Net.Managers.Agent
{
    public class AgentManager : IAgentManager
    {
        private readonly IAuthorizationManager _authorizationManager;
        private readonly string _agentKey;

        public AgentManager(IAuthorizationManager authorizationManager)
        {
            _authorizationManager = authorizationManager;
        }

        /// <summary>
        /// Talks to the agent with this key.
        /// </summary>
        public AgentManager(string agentKey)
        {
            _agentKey = agentKey;
        }

        public MachineAgent GetMachineAgent(int machineAgentId)
        {
            return AgentDataAccess.GetMachineAgent(machineAgentId);
        }

        /// <summary>
        /// The agent with this key; an empty MachineAgent when there is none.
        /// </summary>
        public MachineAgent GetMachineAgent(string agentKey)
        {
            return AgentDataAccess.GetMachineAgent(agentKey) ?? new MachineAgent();
        }

        public MachineAgent GetMachineAgent(int machineAgentId, bool withVaultSize, bool withLastBackupTime, bool withHostServerStatus)
        {
            return LoadParts(AgentDataAccess.GetMachineAgent(machineAgentId), withVaultSize, withLastBackupTime, withHostServerStatus);
        }

        public MachineAgent GetMachineAgent(string agentKey, bool withVaultSize, bool withLastBackupTime, bool withHostServerStatus)
        {
            return LoadParts(AgentDataAccess.GetMachineAgent(agentKey), withVaultSize, withLastBackupTime, withHostServerStatus);
        }

        private MachineAgent LoadParts(MachineAgent machineAgent, bool withVaultSize, bool withLastBackupTime, bool withHostServerStatus)
        {
            if (machineAgent != null)
            {
                if (withVaultSize)
                {
                    machineAgent.VaultSize = FormatSize(AgentDataAccess.GetVaultBytes(machineAgent.ID));
                }
                if (withLastBackupTime)
                {
                    machineAgent.TimeOfLastSuccessfulBackup = AgentDataAccess.GetTimeOfLastSuccessfulBackup(machineAgent.ID);
                }
                if (withHostServerStatus && !string.IsNullOrEmpty(machineAgent.HostServerId))
                {
                    SyncCloudServer(machineAgent);
                }
            }
            return machineAgent;
        }

        /// <summary>
        /// "0 KB", "12 KB", "3.4 MB" and so on.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            string[] units = { "KB", "MB", "GB", "TB" };
            double size = bytes / 1024.0;
            int unit = 0;
            while (size >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return size.ToString("0.#", CultureInfo.InvariantCulture) + " " + units[unit];
        }

        public MachineAgent GetMachineAgentById(int machineAgentId)
        {
            return GetMachineAgent(machineAgentId);
        }

        public MachineAgent GetMachineAgentByServerId(string hostServerId)
        {
            return AgentDataAccess.GetMachineAgentByServerId(hostServerId);
        }

        /// <summary>
        /// True when the agent has no host server, or its host server is in the agent's account and has one of these addresses.
        /// </summary>
        public bool VerifyServerOwnershipByServerId(string ipAddresses, MachineAgent machineAgent)
        {
            if (string.IsNullOrEmpty(machineAgent.HostServerId))
            {
                return true;
            }
            var server = CloudServersApi.GetServer(machineAgent.HostServerId);
            return server != null && server.Account == machineAgent.Account && SplitAddresses(ipAddresses).Intersect(server.IpAddresses).Any();
        }

        public static string[] SplitAddresses(string ipAddresses)
        {
            return (ipAddresses ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        public void SyncCloudServer(MachineAgent machineAgent)
        {
            machineAgent.HostServerStatus = CloudServersApi.GetServer(machineAgent.HostServerId)?.Status ?? "DELETED";
        }

        public void UpdateAgentDetails(MachineAgent machineAgent, MachineAgent details)
        {
            machineAgent.MachineName = details.MachineName;
            machineAgent.Architecture = details.Architecture;
            machineAgent.OS = details.OS;
            machineAgent.OSVersion = details.OSVersion;
            machineAgent.AgentVersion = details.AgentVersion;
            machineAgent.Flavor = details.Flavor;
            machineAgent.Datacenter = details.Datacenter;
            UpdateMachineAgent(machineAgent);
        }

        public void StartupAgent(string agentKey)
        {
            SetStatus(AgentDataAccess.GetMachineAgent(agentKey), AgentStatus.ACTIVE);
        }

        public void ShutdownAgent(MachineAgent machineAgent)
        {
            SetStatus(machineAgent, AgentStatus.INACTIVE);
        }

        private void SetStatus(MachineAgent machineAgent, AgentStatus status)
        {
            machineAgent.Status = status.ToString();
            UpdateMachineAgent(machineAgent);
        }

        public void UpdateActive(int machineAgentId, bool enable)
        {
            var machineAgent = AgentDataAccess.GetMachineAgent(machineAgentId);
            if (machineAgent != null)
            {
                machineAgent.IsDisabled = !enable;
                UpdateMachineAgent(machineAgent);
            }
        }

        public void UpdateMachineAgent(MachineAgent machineAgent)
        {
            AgentDataAccess.UpdateMachineAgent(machineAgent);
        }

        public void DeleteAgent(MachineAgent machineAgent)
        {
            machineAgent.IsDeleted = true;
            UpdateMachineAgent(machineAgent);
        }

        public int GetAgentFlavor(string flavor)
        {
            return AgentDataAccess.GetAgentFlavor(flavor);
        }

        /// <summary>
        /// Gives the destination agent the source agent's vault and backup configurations, when both are live agents of one account.
        /// </summary>
        public bool MigrateMachineVault(int sourceMachineAgentId, int destinationMachineAgentId)
        {
            var source = AgentDataAccess.GetMachineAgent(sourceMachineAgentId);
            var destination = AgentDataAccess.GetMachineAgent(destinationMachineAgentId);
            if (source == null || destination == null || source.IsDeleted || destination.IsDeleted || source.Account != destination.Account)
            {
                return false;
            }
            destination.VaultUri = source.VaultUri;
            destination.StorageLocation = source.StorageLocation;
            UpdateMachineAgent(destination);
            AgentDataAccess.MoveBackupConfigurations(sourceMachineAgentId, destinationMachineAgentId);
            return true;
        }

        public int EnableVolumeEncryption(MachineAgent machineAgent, CreateVolumePassword createVolumePassword)
        {
            throw new NotImplementedException("issue 5");
        }

        public int ChangeVolumePassword(MachineAgent machineAgent, ChangeVolumePassword changeVolumePassword)
        {
            throw new NotImplementedException("issue 5");
        }

        public void VolumePasswordCreated(MachineAgent machineAgent, AgentConfirmation agentConfirmation)
        {
            throw new NotImplementedException("issue 5");
        }

        public void VolumePasswordChanged(MachineAgent machineAgent, AgentConfirmation agentConfirmation)
        {
            throw new NotImplementedException("issue 5");
        }

        public List<RSEResponseEvent> GetEvents(string agentKey, RSERequestParameters parameters)
        {
            throw new NotImplementedException("issue 5");
        }

        public List<RSEResponseEvent> GetAllEventsForUser(RSERequestParameters parameters)
        {
            throw new NotImplementedException("issue 5");
        }

        public string BrowseFolder(string pattern)
        {
            throw new NotImplementedException("issue 5");
        }

        public string BrowseBackup(int backupConfigurationId, long snapshotId, string pattern, string encryptedPassword, string sourceMachine)
        {
            throw new NotImplementedException("issue 6");
        }

        public bool StartBackup(int backupId)
        {
            throw new NotImplementedException("issue 5");
        }

        public bool VerifyVolumePassword(string encryptedPasswordHex, string uri, string failoverUri)
        {
            throw new NotImplementedException("issue 5");
        }

        public string RequestLogs()
        {
            throw new NotImplementedException("issue 5");
        }

        public void UpdateLogUploadState(string requestId, AgentLogUploadState state)
        {
            throw new NotImplementedException("issue 5");
        }

        public List<LogFile> GetLogFilesList()
        {
            throw new NotImplementedException("issue 5");
        }

        public LogFile GetLogFile(string requestId)
        {
            throw new NotImplementedException("issue 5");
        }
    }
}
