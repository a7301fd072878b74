/*
 * Defines the agent operations that callers reach through dependency injection. The methods take
 * agents by id, agent key or host server id, along with request models for volume passwords,
 * confirmations and event queries. Program binds the interface to AgentManager with a scoped
 * lifetime, so each request gets its own instance.
 */
using System.Collections.Generic;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.DorrevioSystem;
using Dorrevio.Net.Models.RSE;

namespace Dorrevio.Net.Managers.Agent
{
    public interface IAgentManager
    {
        MachineAgent GetMachineAgent(int machineAgentId);
        MachineAgent GetMachineAgent(string agentKey);
        MachineAgent GetMachineAgent(int machineAgentId, bool withVaultSize, bool withLastBackupTime, bool withHostServerStatus);
        MachineAgent GetMachineAgent(string agentKey, bool withVaultSize, bool withLastBackupTime, bool withHostServerStatus);
        MachineAgent GetMachineAgentById(int machineAgentId);
        MachineAgent GetMachineAgentByServerId(string hostServerId);
        bool VerifyServerOwnershipByServerId(string ipAddresses, MachineAgent machineAgent);
        void SyncCloudServer(MachineAgent machineAgent);
        void UpdateAgentDetails(MachineAgent machineAgent, MachineAgent details);
        void StartupAgent(string agentKey);
        void ShutdownAgent(MachineAgent machineAgent);
        void UpdateActive(int machineAgentId, bool enable);
        void UpdateMachineAgent(MachineAgent machineAgent);
        void DeleteAgent(MachineAgent machineAgent);
        int GetAgentFlavor(string flavor);
        bool MigrateMachineVault(int sourceMachineAgentId, int destinationMachineAgentId);
        int EnableVolumeEncryption(MachineAgent machineAgent, CreateVolumePassword createVolumePassword);
        int ChangeVolumePassword(MachineAgent machineAgent, ChangeVolumePassword changeVolumePassword);
        void VolumePasswordCreated(MachineAgent machineAgent, AgentConfirmation agentConfirmation);
        void VolumePasswordChanged(MachineAgent machineAgent, AgentConfirmation agentConfirmation);
        List<RSEResponseEvent> GetEvents(string agentKey, RSERequestParameters parameters);
        List<RSEResponseEvent> GetAllEventsForUser(RSERequestParameters parameters);
    }
}
