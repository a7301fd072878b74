/*
 * Runs the SQL for machine agents and the rows hanging off them: log files, logging levels,
 * flavors, and backup totals. Every method opens its own connection through Database and maps rows
 * by column name with Dapper. Lookups join User so each agent comes back with its Username and
 * Account, which AuthenticationManager compares against agent credentials.
 */
using System;
using System.Collections.Generic;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Configuration;
using Dorrevio.Net.Models.DorrevioSystem;

namespace Dorrevio.Net.DataAccess.Agents
{
    public static class AgentDataAccess
    {
        /// <summary>
        /// The inner join drops agents without a matching User row. The trailing space lets a WHERE
        /// clause be appended. This base does not filter on IsDeleted, so callers add that filter
        /// themselves.
        /// </summary>
        private const string SelectMachineAgent = "SELECT a.*, u.Username, u.Account FROM MachineAgent a JOIN User u ON u.ID = a.UserId ";

        public static MachineAgent GetMachineAgent(int machineAgentId)
        {
            // Both single-agent lookups return deleted agents too, and return null when no row
            // matches.
            return Database.QueryFirst<MachineAgent>(SelectMachineAgent + "WHERE a.ID = @machineAgentId", new { machineAgentId });
        }

        public static MachineAgent GetMachineAgent(string agentKey)
        {
            return Database.QueryFirst<MachineAgent>(SelectMachineAgent + "WHERE a.AgentKey = @agentKey", new { agentKey });
        }

        public static MachineAgent GetMachineAgentByServerId(string hostServerId)
        {
            // If several undeleted agents share a host server id, whichever row the database
            // yields first is returned.
            return Database.QueryFirst<MachineAgent>(SelectMachineAgent + "WHERE a.HostServerId = @hostServerId AND a.IsDeleted = 0", new { hostServerId });
        }

        public static List<MachineAgent> GetMachineAgentsForAccount(string account)
        {
            // A null account matches nothing, because "= NULL" is never true in SQL, so the list
            // comes back empty.
            return Database.Query<MachineAgent>(SelectMachineAgent + "WHERE u.Account = @account AND a.IsDeleted = 0", new { account });
        }

        public static int InsertMachineAgent(MachineAgent machineAgent)
        {
            // RETURNING ID hands back the new row's id. Columns not listed, such as AgentVersion,
            // IsDeleted and LoggingLevel, take the table's defaults.
            return Database.QueryFirst<int>(@"INSERT INTO MachineAgent (UserId, AgentKey, MachineName, Architecture, OS, OSVersion, RSAPublicKey, IpAddresses, Datacenter, Flavor, Status, HostServerId, HostServerStatus, StorageLocation, UseServiceNet)
                VALUES (@UserId, @AgentKey, @MachineName, @Architecture, @OS, @OSVersion, @RSAPublicKey, @IpAddresses, @Datacenter, @Flavor, @Status, @HostServerId, @HostServerStatus, @StorageLocation, @UseServiceNet) RETURNING ID", machineAgent);
        }

        public static void UpdateMachineAgent(MachineAgent machineAgent)
        {
            // Every listed column is overwritten from the object, so pass a fully loaded agent.
            // UserId, AgentKey, RSAPublicKey, IpAddresses and LoggingLevel are not touched here.
            Database.Execute(@"UPDATE MachineAgent SET MachineName = @MachineName, Architecture = @Architecture, OS = @OS, OSVersion = @OSVersion, AgentVersion = @AgentVersion,
                Datacenter = @Datacenter, Flavor = @Flavor, Status = @Status, IsDisabled = @IsDisabled, IsDeleted = @IsDeleted, IsEncrypted = @IsEncrypted,
                VolumePasswordTaskId = @VolumePasswordTaskId, HostServerId = @HostServerId, HostServerStatus = @HostServerStatus, StorageLocation = @StorageLocation,
                VaultUri = @VaultUri, UseServiceNet = @UseServiceNet, UseFailoverUri = @UseFailoverUri WHERE ID = @ID", machineAgent);
        }

        public static long GetVaultBytes(int machineAgentId)
        {
            // Sums over every configuration of the agent, deleted ones included. With completed
            // backups of 100 and 250 bytes and a failed one of 999, the result is 350. COALESCE
            // turns "no rows" into 0.
            return Database.QueryFirst<long>(@"SELECT COALESCE(SUM(b.BytesBackedUp), 0) FROM Backup b JOIN BackupConfiguration c ON c.BackupConfigurationId = b.BackupConfigurationId
                WHERE c.MachineAgentId = @machineAgentId AND b.State IN ('Completed', 'CompletedWithErrors')", new { machineAgentId });
        }

        public static DateTime? GetTimeOfLastSuccessfulBackup(int machineAgentId)
        {
            // Counts only 'Completed', unlike GetVaultBytes, which also counts
            // 'CompletedWithErrors'. MAX over no rows is NULL, so the result is null.
            return Database.QueryFirst<DateTime?>(@"SELECT MAX(b.EndedTime) FROM Backup b JOIN BackupConfiguration c ON c.BackupConfigurationId = b.BackupConfigurationId
                WHERE c.MachineAgentId = @machineAgentId AND b.State = 'Completed'", new { machineAgentId });
        }

        /// <summary>
        /// The flavor's id, -1 for an unknown flavor.
        /// </summary>
        public static int GetAgentFlavor(string flavor)
        {
            // Reading the value as int? makes a missing row come back null rather than 0, and the
            // null then becomes -1.
            return Database.QueryFirst<int?>("SELECT ID FROM AgentFlavor WHERE Name = @flavor", new { flavor }) ?? -1;
        }

        public static void MoveBackupConfigurations(int sourceMachineAgentId, int destinationMachineAgentId)
        {
            // Moves every configuration, deleted ones included. Neither agent row changes.
            Database.Execute("UPDATE BackupConfiguration SET MachineAgentId = @destinationMachineAgentId WHERE MachineAgentId = @sourceMachineAgentId", new { sourceMachineAgentId, destinationMachineAgentId });
        }

        public static AgentLoggingLevel GetLoggingLevel(string agentKey)
        {
            // The aliases map the columns onto the AgentLoggingLevel property names. An unknown
            // key gives null.
            return Database.QueryFirst<AgentLoggingLevel>("SELECT ID AS MachineAgentId, LoggingLevel AS TheLoggingLevel FROM MachineAgent WHERE AgentKey = @agentKey", new { agentKey });
        }

        public static void SetLoggingLevel(AgentLoggingLevel agentLoggingLevel)
        {
            // The level is stored as the enum's name.
            Database.Execute("UPDATE MachineAgent SET LoggingLevel = @level WHERE ID = @MachineAgentId", new { agentLoggingLevel.MachineAgentId, level = agentLoggingLevel.TheLoggingLevel.ToString() });
        }

        public static void InsertLogFile(string requestId, int machineAgentId)
        {
            // A single timestamp fills both RequestedTime and StateChangeTime, so they are equal
            // on insert.
            Database.Execute("INSERT INTO LogFile (RequestId, MachineAgentId, State, RequestedTime, StateChangeTime) VALUES (@requestId, @machineAgentId, @state, @now, @now)",
                new { requestId, machineAgentId, state = AgentLogUploadState.STATE_REQUESTED.ToString(), now = DateTime.UtcNow });
        }

        public static void UpdateLogFileState(string agentKey, string requestId, AgentLogUploadState state)
        {
            // An unknown agent key makes the subquery NULL, so no row matches. A request id that
            // belongs to another agent is left unchanged.
            Database.Execute("UPDATE LogFile SET State = @state, StateChangeTime = @now WHERE RequestId = @requestId AND MachineAgentId = (SELECT ID FROM MachineAgent WHERE AgentKey = @agentKey)",
                new { agentKey, requestId, state = state.ToString(), now = DateTime.UtcNow });
        }

        public static List<LogFile> GetLogFiles(string agentKey, string requestId)
        {
            // A null requestId returns every log file of the agent.
            return Database.Query<LogFile>("SELECT l.* FROM LogFile l JOIN MachineAgent a ON a.ID = l.MachineAgentId WHERE a.AgentKey = @agentKey AND (@requestId IS NULL OR l.RequestId = @requestId)",
                new { agentKey, requestId });
        }
    }
}
