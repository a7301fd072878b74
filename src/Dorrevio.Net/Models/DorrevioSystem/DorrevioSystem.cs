/*
 * Request and state shapes for agent system tasks: volume password creation or change, task
 * confirmation, and log upload tracking.
 */
using System;

namespace Dorrevio.Net.Models.DorrevioSystem
{
    public class CreateVolumePassword
    {
        public int MachineAgentId { get; set; }
        public string EncryptedPasswordHex { get; set; }
    }

    /// <summary>
    /// Adds no members and carries the same fields under its own type.
    /// </summary>
    public class ChangeVolumePassword : CreateVolumePassword
    {
    }

    public class AgentConfirmation
    {
        public int TaskId { get; set; }
    }

    /// <summary>
    /// Numbered 0 to 2 in the order listed.
    /// </summary>
    public enum AgentLogUploadState
    {
        STATE_REQUESTED,
        STATE_STARTED,
        STATE_FINISHED
    }

    public class LogFile
    {
        public string RequestId { get; set; }
        public int MachineAgentId { get; set; }
        public AgentLogUploadState State { get; set; }
        public DateTime RequestedTime { get; set; }
        public DateTime StateChangeTime { get; set; }
    }
}
