using System;

namespace Dorrevio.Net.Models.DorrevioSystem
{
    public enum AgentLogUploadState
    {
        STATE_REQUESTED,
        STATE_STARTED,
        STATE_FINISHED
    }

    /// <summary>
    /// A request for an agent's logs, and how far their upload got.
    /// </summary>
    public class LogFile
    {
        public string RequestId { get; set; }
        public int MachineAgentId { get; set; }
        public AgentLogUploadState State { get; set; }
        public DateTime RequestedTime { get; set; }
        public DateTime StateChangeTime { get; set; }
    }
}
