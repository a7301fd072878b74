/*
 * Defines the event KronosManager posts. The converter writes EventType as its name, for example
 * "AGENT_SHUTDOWN", not 0.
 */
using System;
using System.Text.Json.Serialization;

namespace Dorrevio.Net.Models.Kronos
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum KronosEventType
    {
        AGENT_SHUTDOWN
    }

    public class KronosEvent
    {
        public int DomainUsernameId { get; set; }
        public KronosEventType EventType { get; set; }
        public int MachineAgentId { get; set; }
        public Guid WebRequestGuid { get; set; }
    }
}
