/*
 * Manages backup machine agents: it reads agent records through AgentDataAccess, changes and
 * stores them, and talks to a running agent over its RSE channel. Methods that change a record
 * store it through UpdateMachineAgent, which writes the whole object back, while LoadParts and
 * SyncCloudServer only fill in values on the object they return. Channel calls either post an
 * event and return at once (Post) or post a request and wait for the agent's answering payload
 * (Request). An instance is built one of two ways: with an authorization manager for account-wide
 * queries, or with an agent key for the members that address one agent's channel and log files.
 * Each constructor sets only its own field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Dorrevio.Net.DataAccess.Agents;
using Dorrevio.Net.ExternalAPIs.RSE;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudServers;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.DorrevioSystem;
using Dorrevio.Net.Models.RSE;

namespace Dorrevio.Net.Managers.Agent
{
    public class AgentManager : IAgentManager
    {
        /// <summary>
        /// Used only by GetAllEventsForUser and set only by the first constructor, so that method
        /// needs an instance built with an authorization manager.
        /// </summary>
        private readonly IAuthorizationManager _authorizationManager;
        /// <summary>
        /// Addresses the channel and log files in BrowseFolder, BrowseBackup, StartBackup,
        /// VerifyVolumePassword and the four log members. Only the second constructor sets it.
        /// </summary>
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

        /// <summary>
        /// Returns null when no agent has this id, because LoadParts passes null through unchanged.
        /// </summary>
        public MachineAgent GetMachineAgent(int machineAgentId, bool withVaultSize, bool withLastBackupTime, bool withHostServerStatus)
        {
            return LoadParts(AgentDataAccess.GetMachineAgent(machineAgentId), withVaultSize, withLastBackupTime, withHostServerStatus);
        }

        /// <summary>
        /// Unlike the key overload without flags, this one does not put an empty MachineAgent in
        /// place of a missing agent, so the result can be null.
        /// </summary>
        public MachineAgent GetMachineAgent(string agentKey, bool withVaultSize, bool withLastBackupTime, bool withHostServerStatus)
        {
            return LoadParts(AgentDataAccess.GetMachineAgent(agentKey), withVaultSize, withLastBackupTime, withHostServerStatus);
        }

        /// <summary>
        /// Fills only the values asked for, and each flag costs its own lookup. The host status
        /// step is skipped for agents with no host server ID, so their HostServerStatus stays as
        /// loaded. Nothing is stored here.
        /// </summary>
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
            // Starts in KB, so sizes under 1024 bytes show as a fraction: 500 bytes is 0.49, which
            // prints as "0.5 KB", and 0 bytes prints as "0 KB".
            string[] units = { "KB", "MB", "GB", "TB" };
            double size = bytes / 1024.0;
            int unit = 0;
            // Divides by 1024 while the value is at least 1024 and stops at TB, so larger sizes
            // stay in TB. For example, 3,565,158 bytes is 3481.6 KB, then 3.39999 MB, which prints
            // as "3.4 MB".
            while (size >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            // The "0.#" format keeps at most one decimal and drops a trailing zero.
            // InvariantCulture keeps the point as the decimal separator whatever the server's
            // locale.
            return size.ToString("0.#", CultureInfo.InvariantCulture) + " " + units[unit];
        }

        /// <summary>
        /// Behaves the same as GetMachineAgent(int): it returns null when the agent is not found
        /// and does not substitute an empty agent.
        /// </summary>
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
            // An agent that is not on a hosted server passes without any call to CloudServersApi.
            if (string.IsNullOrEmpty(machineAgent.HostServerId))
            {
                return true;
            }
            var server = CloudServersApi.GetServer(machineAgent.HostServerId);
            // All three must hold: the server exists, its account string equals the agent's, and
            // it lists at least one of the given addresses. An empty or null address string
            // therefore fails.
            return server != null && server.Account == machineAgent.Account && SplitAddresses(ipAddresses).Intersect(server.IpAddresses).Any();
        }

        public static string[] SplitAddresses(string ipAddresses)
        {
            return (ipAddresses ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        public void SyncCloudServer(MachineAgent machineAgent)
        {
            // A server ID that CloudServersApi no longer finds is reported as DELETED. The status
            // is set only on the object and is not stored.
            machineAgent.HostServerStatus = CloudServersApi.GetServer(machineAgent.HostServerId)?.Status ?? "DELETED";
        }

        public void UpdateAgentDetails(MachineAgent machineAgent, MachineAgent details)
        {
            // Copies the seven descriptive fields that the agent reports. Key, account, status and
            // the flags keep their stored values.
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
            SetStatus(GetMachineAgent(agentKey), AgentStatus.ACTIVE);
        }

        public void ShutdownAgent(MachineAgent machineAgent)
        {
            SetStatus(machineAgent, AgentStatus.INACTIVE);
        }

        private void SetStatus(MachineAgent machineAgent, AgentStatus status)
        {
            // Stores the enum member's name, such as "ACTIVE", as the status text.
            machineAgent.Status = status.ToString();
            UpdateMachineAgent(machineAgent);
        }

        public void UpdateActive(int machineAgentId, bool enable)
        {
            // An unknown id is silently ignored. Passing enable as false sets IsDisabled to true.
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
            // Deletion only sets a flag and the record is kept. MigrateMachineVault refuses agents
            // with this flag set.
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
            // Any failed check returns false before anything is written: a missing agent, a
            // deleted one, or two agents in different accounts.
            if (source == null || destination == null || source.IsDeleted || destination.IsDeleted || source.Account != destination.Account)
            {
                return false;
            }
            // Only the vault location moves to the destination. The source keeps its own VaultUri
            // and StorageLocation values.
            destination.VaultUri = source.VaultUri;
            destination.StorageLocation = source.StorageLocation;
            UpdateMachineAgent(destination);
            // The backup configurations move only after the destination's new vault is saved.
            AgentDataAccess.MoveBackupConfigurations(sourceMachineAgentId, destinationMachineAgentId);
            return true;
        }

        /// <summary>
        /// Returns the RSE event id of the EncryptVolume request. The agent later reports this id
        /// back as the TaskId of its confirmation.
        /// </summary>
        public int EnableVolumeEncryption(MachineAgent machineAgent, CreateVolumePassword createVolumePassword)
        {
            return PostVolumePassword(machineAgent, "EncryptVolume", createVolumePassword);
        }

        public int ChangeVolumePassword(MachineAgent machineAgent, ChangeVolumePassword changeVolumePassword)
        {
            return PostVolumePassword(machineAgent, "ChangeVolumePassword", changeVolumePassword);
        }

        /// <summary>
        /// Asks the agent to set its vault's password; the event's id is the task's.
        /// </summary>
        private static int PostVolumePassword(MachineAgent machineAgent, string eventType, CreateVolumePassword volumePassword)
        {
            // The payload carries only the hex password and the agent's vault URI. RSEService
            // draws event ids from one counter shared by all channels, so the returned id names a
            // single task.
            return RSEService.Post(machineAgent.AgentKey, eventType, JsonSerializer.Serialize(new { volumePassword.EncryptedPasswordHex, Uri = machineAgent.VaultUri })).id;
        }

        public void VolumePasswordCreated(MachineAgent machineAgent, AgentConfirmation agentConfirmation)
        {
            // Sets the encryption flag and then delegates, so one write stores both the flag and
            // the task id.
            machineAgent.IsEncrypted = true;
            VolumePasswordChanged(machineAgent, agentConfirmation);
        }

        public void VolumePasswordChanged(MachineAgent machineAgent, AgentConfirmation agentConfirmation)
        {
            // Only the most recently confirmed task id is kept.
            machineAgent.VolumePasswordTaskId = agentConfirmation.TaskId;
            UpdateMachineAgent(machineAgent);
        }

        public List<RSEResponseEvent> GetEvents(string agentKey, RSERequestParameters parameters)
        {
            // Returns the events whose id is greater than SinceId, in channel order. A SinceId of
            // 0 returns the whole channel.
            return RSEService.GetEvents(agentKey, parameters.SinceId);
        }

        public List<RSEResponseEvent> GetAllEventsForUser(RSERequestParameters parameters)
        {
            // Collects every agent of the caller's account and applies the same SinceId to each
            // channel. Event ids rise across all channels, so sorting by id descending puts the
            // newest event first.
            return AgentDataAccess.GetMachineAgentsForAccount(_authorizationManager.GetAuthorizedAccount())
                .SelectMany(a => GetEvents(a.AgentKey, parameters)).OrderByDescending(e => e.id).ToList();
        }

        public string BrowseFolder(string pattern)
        {
            // Waits for the agent's answer and returns its payload, which is the folder listing as
            // JSON text.
            return RSEService.Request(_agentKey, "BrowseFolder", JsonSerializer.Serialize(new { Pattern = pattern }));
        }

        public string BrowseBackup(int backupConfigurationId, long snapshotId, string pattern, string encryptedPassword, string sourceMachine)
        {
            var request = new { BackupConfigurationId = backupConfigurationId, SnapshotId = snapshotId, Pattern = pattern, EncryptedPassword = encryptedPassword, SourceMachine = sourceMachine };
            return RSEService.Request(_agentKey, "BrowseBackup", JsonSerializer.Serialize(request));
        }

        public bool StartBackup(int backupId)
        {
            // Posts the event and returns true at once, without waiting for the agent.
            RSEService.Post(_agentKey, "StartBackup", JsonSerializer.Serialize(new { BackupId = backupId }));
            return true;
        }

        public bool VerifyVolumePassword(string encryptedPasswordHex, string uri, string failoverUri)
        {
            var request = new { EncryptedPasswordHex = encryptedPasswordHex, Uri = uri, FailoverUri = failoverUri };
            // The agent's answer is the JSON text of a single boolean, such as "true".
            return JsonSerializer.Deserialize<bool>(RSEService.Request(_agentKey, "VerifyVolumePassword", JsonSerializer.Serialize(request)));
        }

        public string RequestLogs()
        {
            // A fresh GUID identifies this request to both the log file row and the agent.
            string requestId = Guid.NewGuid().ToString();
            // The row is inserted before the event is posted, so the agent's later upload-state
            // reports find a request to update.
            AgentDataAccess.InsertLogFile(requestId, AgentDataAccess.GetMachineAgent(_agentKey).ID);
            RSEService.Post(_agentKey, "RequestLogs", JsonSerializer.Serialize(new { RequestId = requestId }));
            return requestId;
        }

        public void UpdateLogUploadState(string requestId, AgentLogUploadState state)
        {
            // Changes the state of the row that RequestLogs created, found by this agent's key and
            // the request id.
            AgentDataAccess.UpdateLogFileState(_agentKey, requestId, state);
        }

        public List<LogFile> GetLogFilesList()
        {
            return AgentDataAccess.GetLogFiles(_agentKey, null);
        }

        public LogFile GetLogFile(string requestId)
        {
            // Returns null when no log file has this request id.
            return AgentDataAccess.GetLogFiles(_agentKey, requestId).FirstOrDefault();
        }
    }
}
