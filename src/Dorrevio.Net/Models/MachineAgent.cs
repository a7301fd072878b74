/*
 * The machine agent record, with its status and storage enums.
 */
using System;

namespace Dorrevio.Net.Models
{
    public enum AgentStatus
    {
        ACTIVE,
        INACTIVE
    }

    /// <summary>
    /// ConfigurationManager compares ToString() with region names, and RegistrationRouter parses
    /// region names case-sensitively. The names must therefore match the identity service's regions
    /// exactly.
    /// </summary>
    public enum StorageLocation
    {
        DFW,
        ORD,
        IAD,
        LON
    }

    public class MachineAgent
    {
        public int ID { get; set; }
        public int UserId { get; set; }
        public string Username { get; set; }
        public string Account { get; set; }
        public string AgentKey { get; set; }
        public string MachineName { get; set; }
        public string Architecture { get; set; }
        public string OS { get; set; }
        public string OSVersion { get; set; }
        public string AgentVersion { get; set; }
        public string RSAPublicKey { get; set; }
        public string IpAddresses { get; set; }
        public string Datacenter { get; set; }
        public int Flavor { get; set; }
        /// <summary>
        /// Holds an AgentStatus name. Registration sets INACTIVE.
        /// </summary>
        public string Status { get; set; }
        public bool IsDisabled { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsEncrypted { get; set; }
        public int? VolumePasswordTaskId { get; set; }
        public string HostServerId { get; set; }
        public string HostServerStatus { get; set; }
        public StorageLocation StorageLocation { get; set; }
        /// <summary>
        /// Set by CreateVaultIfDoesntExist. GetConfigurationFile needs it to begin with the
        /// region's public URL.
        /// </summary>
        public string VaultUri { get; set; }
        public string VaultSize { get; set; }
        public DateTime? TimeOfLastSuccessfulBackup { get; set; }
        /// <summary>
        /// When true, the configuration file lists the ServiceNet URI first.
        /// </summary>
        public bool UseServiceNet { get; set; }
        public bool UseFailoverUri { get; set; }
    }
}
