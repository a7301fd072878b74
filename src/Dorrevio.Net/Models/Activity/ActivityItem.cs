/*
 * Holds one entry of an activity listing: the entity and its state and times, the backup
 * configuration it belongs to, and the machine agent. StartedTime and EndedTime may be null.
 */
using System;

namespace Dorrevio.Net.Models.Activity
{
    public class ActivityItem
    {
        public int EntityId { get; set; }
        public string EntityType { get; set; }
        public string CurrentState { get; set; }
        public DateTime StateChangeTime { get; set; }
        public DateTime? StartedTime { get; set; }
        public DateTime? EndedTime { get; set; }
        public int BackupConfigurationId { get; set; }
        public string BackupConfigurationName { get; set; }
        public bool IsActivityParentDeleted { get; set; }
        public int MachineAgentId { get; set; }
        public string MachineName { get; set; }
    }
}
