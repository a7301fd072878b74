/*
 * Request and response shapes for the agent endpoints, each a set of plain properties, some
 * checked by [Required]. Incoming shapes convert to domain models through explicit cast operators
 * built on the Copy<T>() extension. MachineAgentDetailViewModel and LogFileViewModel convert the
 * other way, from domain models into responses. Where a view model property and its model property
 * have different names, the operator calls Copy first and then assigns that one property by hand,
 * so the hand-set value is the one that survives.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.DorrevioSystem;
using Dorrevio.Net.Models.Security.Authentication;
using Dorrevio.Net.Services.Extensions;

namespace Dorrevio.Net.ViewModels.Agent
{
    public class AgentAuthViewModel
    {
        [Required]
        public string Username { get; set; }
        [Required]
        public string AgentKey { get; set; }
        public string AgentVersion { get; set; }
        public string IpAddresses { get; set; }
        public string Region { get; set; }

        /// <summary>
        /// Used as (AgentCredentials)viewModel; the [Required] attributes are honored by model
        /// validation, which this operator does not invoke itself.
        /// </summary>
        public static explicit operator AgentCredentials(AgentAuthViewModel viewModel) => viewModel.Copy<AgentCredentials>();
    }

    public class AgentAuthHeaderViewModel
    {
        public string MachineName { get; set; }
        public string Architecture { get; set; }
        public string OS { get; set; }
        public string OSVersion { get; set; }
        public string AgentVersion { get; set; }
        public int AgentFlavor { get; set; }

        public static explicit operator MachineAgent(AgentAuthHeaderViewModel viewModel)
        {
            var machineAgent = viewModel.Copy<MachineAgent>();
            // Assigned after Copy so Flavor holds AgentFlavor whatever Copy did with that
            // property; for example, AgentFlavor 3 yields Flavor 3.
            machineAgent.Flavor = viewModel.AgentFlavor;
            return machineAgent;
        }
    }

    /// <summary>
    /// Carries no [Required] checks and no conversion operator. Flavor and ServiceNetEnabled arrive
    /// here as strings, whereas RegisteredAgentViewModel holds them as int FlavorId and bool
    /// UseServiceNet.
    /// </summary>
    public class RegisterAgentViewModel
    {
        public string Username { get; set; }

        /// <summary>
        /// The user's API key or password; or else the identity token in X-Auth-Token (AuthToken).
        /// </summary>
        public string Password { get; set; }
        public string AuthToken { get; set; }
        public string RSAPublicKey { get; set; }
        public string IpAddresses { get; set; }
        public string Region { get; set; }
        public string Flavor { get; set; }
        public string ServiceNetEnabled { get; set; }
    }

    public class RegisteredAgentViewModel
    {
        /// <summary>
        /// MachineName, Architecture and OS must be non-empty for validation to pass, since
        /// [Required] rejects null, empty and whitespace-only strings by default.
        /// </summary>
        [Required]
        public string MachineName { get; set; }
        [Required]
        public string Architecture { get; set; }
        [Required]
        public string OS { get; set; }
        public string OSVersion { get; set; }
        public string RSAPublicKey { get; set; }
        public string IpAddresses { get; set; }
        public string Datacenter { get; set; }
        public int FlavorId { get; set; }
        public bool UseServiceNet { get; set; }

        public static explicit operator MachineAgent(RegisteredAgentViewModel viewModel)
        {
            var machineAgent = viewModel.Copy<MachineAgent>();
            // Same pattern as AgentAuthHeaderViewModel: FlavorId is written into Flavor after
            // Copy, so the numeric id wins.
            machineAgent.Flavor = viewModel.FlavorId;
            return machineAgent;
        }
    }

    public class MachineAgentDetailViewModel
    {
        public int MachineAgentId { get; set; }
        public string MachineName { get; set; }
        public string Architecture { get; set; }
        public string OS { get; set; }
        public string OSVersion { get; set; }
        public string AgentVersion { get; set; }
        public int Flavor { get; set; }
        public string IpAddresses { get; set; }
        public string Datacenter { get; set; }
        public string Status { get; set; }
        public bool IsDisabled { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsEncrypted { get; set; }
        public string HostServerId { get; set; }
        public string HostServerStatus { get; set; }
        public StorageLocation StorageLocation { get; set; }
        public string VaultSize { get; set; }
        public DateTime? TimeOfLastSuccessfulBackup { get; set; }
        public bool UseServiceNet { get; set; }

        public static explicit operator MachineAgentDetailViewModel(MachineAgent machineAgent)
        {
            var viewModel = machineAgent.Copy<MachineAgentDetailViewModel>();
            // The model's key is named ID, so it is copied into MachineAgentId by hand after Copy;
            // for example, an agent with ID 42 gives MachineAgentId 42.
            viewModel.MachineAgentId = machineAgent.ID;
            return viewModel;
        }
    }

    public class UpdateAgentViewModel
    {
        public string BackupDatacenter { get; set; }
        public bool UseServiceNet { get; set; }
    }

    public class EnableViewModel
    {
        public int MachineAgentId { get; set; }
        public bool Enable { get; set; }
    }

    public class DeleteAgentViewModel
    {
        /// <summary>
        /// The older name of MachineAgentId.
        /// </summary>
        public int MachineId { get; set; }
        /// <summary>
        /// Carries the same id under the current name; both are plain ints that stay 0 when a
        /// request omits them.
        /// </summary>
        public int MachineAgentId { get; set; }
    }

    public class MigrateMachineAgentViewModel
    {
        public int SourceMachineAgentId { get; set; }
        public int DestinationMachineAgentId { get; set; }
    }

    public class CreateVolumePasswordViewModel
    {
        public int MachineAgentId { get; set; }
        [Required]
        public string EncryptedPasswordHex { get; set; }

        public static explicit operator CreateVolumePassword(CreateVolumePasswordViewModel viewModel) => viewModel.Copy<CreateVolumePassword>();
    }

    /// <summary>
    /// Inherits MachineAgentId, the [Required] EncryptedPasswordHex and the cast to
    /// CreateVolumePassword, so an instance can be cast to either command type.
    /// </summary>
    public class ChangeVolumePasswordViewModel : CreateVolumePasswordViewModel
    {
        public static explicit operator ChangeVolumePassword(ChangeVolumePasswordViewModel viewModel) => viewModel.Copy<ChangeVolumePassword>();
    }

    public class VerifyVolumePasswordViewModel
    {
        public int MachineAgentId { get; set; }

        /// <summary>
        /// When set, the password is checked against the volume of the agent that made this backup.
        /// </summary>
        public int BackupId { get; set; }
        [Required]
        public string EncryptedPasswordHex { get; set; }
    }

    public class AgentConfirmationViewModel
    {
        public int TaskId { get; set; }

        public static explicit operator AgentConfirmation(AgentConfirmationViewModel viewModel) => viewModel.Copy<AgentConfirmation>();
    }

    public class LogUploadViewModel
    {
        [Required]
        public string RequestId { get; set; }
    }

    public class LogFileViewModel
    {
        public string RequestId { get; set; }
        public AgentLogUploadState State { get; set; }
        public DateTime RequestedTime { get; set; }
        public DateTime StateChangeTime { get; set; }

        /// <summary>
        /// Converts outward, from the stored LogFile into the response shape.
        /// </summary>
        public static explicit operator LogFileViewModel(LogFile logFile) => logFile.Copy<LogFileViewModel>();
    }
}
