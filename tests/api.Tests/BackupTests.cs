/*
 * End-to-end tests of a backup's life: an agent started with the nightly configuration drives each
 * backup through agent-token endpoints, while the user token reads state, reports, activity,
 * restorable lists and agent details back. Backups start either by the agent on schedule or by the
 * user on demand, and finish with a report carrying fixed byte and snapshot values. Several tests
 * end by deleting the configuration or shutting the agent down to reach refusals that need that
 * state.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Dorrevio.Net.ExternalAPIs.RSE;
using Dorrevio.Net.Models.Backups;
using Xunit;

namespace api.Tests
{
    public class BackupTests : ApiTest
    {
        public BackupTests(ApiFactory factory) : base(factory) { }

        [Fact]
        public async Task ScheduledBackupRun()
        {
            var (_, _, agentToken, token, configurationId) = await StartAgentWithConfiguration();
            // startscheduled answers with the bare backup id as its body.
            int backupId = await StartScheduled(agentToken, configurationId);
            Assert.Equal("Started", await State(backupId, token));
            // Each step is posted with the agent token and must move the state to its paired name,
            // in this order.
            foreach (var (step, state) in new[] { ("queued", "Queued"), ("preparing", "PreparingToBackup"), ("inprogress", "InProgress") })
            {
                await AssertStatus(204, Post($"backup/{step}", agentToken, new { BackupId = backupId }));
                Assert.Equal(state, await State(backupId, token));
            }
            // The report completes the backup and stores the snapshot id; a second report for the
            // same backup conflicts with 409.
            await AssertStatus(204, Put("backup/report", agentToken, Report(backupId, configurationId)));
            Assert.Equal("Completed", await State(backupId, token));
            Assert.Equal("7", await Field(Get($"backup/{backupId}", token), "SnapshotId"));
            await AssertStatus(409, Put("backup/report", agentToken, Report(backupId, configurationId)));
            // An empty body is 400 and an unknown configuration 404; once the configuration is
            // deleted, starting it gives 400 with BACKUP_DELETED instead.
            await AssertStatus(400, Put("backup/startscheduled", agentToken, new { }));
            await AssertStatus(404, Put("backup/startscheduled", agentToken, new { BackupConfigurationId = 99999 }));
            await AssertStatus(404, Get("backup/99999", token), "BACKUP_NOT_FOUND");
            await Send(HttpMethod.Delete, $"backup-configuration/{configurationId}", token);
            await AssertStatus(400, Put("backup/startscheduled", agentToken, new { BackupConfigurationId = configurationId }), "BACKUP_DELETED");
        }

        [Fact]
        public async Task ManualBackupStartAndStop()
        {
            var (agentKey, _, agentToken, token, configurationId) = await StartAgentWithConfiguration();
            var start = new { Action = "Start", Id = configurationId };
            // A user-requested start returns the new backup id, enters StartedManual and queues a
            // StartBackup event for the agent in RSE.
            int backupId = (await Json(Post("backup/action-requested", token, form: start))).GetInt32();
            Assert.Equal("StartedManual", await State(backupId, token));
            Assert.Equal("StartBackup", RSEService.GetEvents(agentKey, 0).Last().type);
            // For Stop the form's Id is the backup id, not the configuration id; stopping records
            // Backup_Cancelled and the Stopped state.
            await AssertStatus(204, Post("backup/action-requested", token, form: new { Action = "Stop", Id = backupId }));
            Assert.Equal("Backup_Cancelled", await Field(Get($"backup/{backupId}", token), "ReasonCode"));
            Assert.Equal("Stopped", await State(backupId, token));
            await AssertStatus(404, Post("backup/action-requested", token, form: new { Action = "Stop", Id = 99999 }));
            // An unknown backup gives 404 and an unsupported action 400.
            await AssertStatus(400, Post("backup/action-requested", token, form: new { Action = "Pause", Id = backupId }));

            await Post($"backup-configuration/enable/{configurationId}", token, form: new { Enable = false });
            // A disabled configuration cannot be started on demand.
            await AssertStatus(400, Post("backup/action-requested", token, form: start), "BACKUP_NOT_ENABLED");
            await Send(HttpMethod.Delete, $"backup-configuration/{configurationId}", token);
            await AssertStatus(200, Post("agent/shutdown", agentToken));
            // With the configuration deleted and the agent shut down, AGENT_OFFLINE is the
            // expected answer.
            await AssertStatus(403, Post("backup/action-requested", token, form: start), "AGENT_OFFLINE");
        }

        [Fact]
        public async Task CompletedBackupsReportsAndRestorable()
        {
            var (_, _, agentToken, token, configurationId) = await StartAgentWithConfiguration();
            // One finished and one still-running backup tell the completed, report and restorable
            // views apart.
            int completedId = await RunBackup(agentToken, configurationId);
            int runningId = await StartScheduled(agentToken, configurationId);
            Assert.Equal(new[] { completedId }, BackupIds(await Json(Get($"backup/completed/{configurationId}", token))));
            // Without a token the completed list is refused with 401.
            await AssertStatus(401, Get($"backup/completed/{configurationId}", null));
            Assert.Equal("7", await Field(Get($"backup/report/{completedId}", token), "SnapshotId"));
            // A report is only given for a completed backup; the running one gets 403.
            await AssertStatus(403, Get($"backup/report/{runningId}", token));
            var restorable = BackupIds(await Json(Get("backup/availableforrestore", token)));
            Assert.Contains(completedId, restorable);
            Assert.DoesNotContain(runningId, restorable);
        }

        [Fact]
        public async Task MissedBackups()
        {
            var (_, _, agentToken, token, configurationId) = await StartAgentWithConfiguration();
            var missed = new { BackupConfigurationId = configurationId, ScheduledTime = new DateTime(2026, 12, 1, 23, 59, 0, DateTimeKind.Utc), AccountId = "100001" };
            // Missed backups are recorded with the agent token; the same configuration and time
            // again is a 409 duplicate, and a user token may not record one.
            await AssertStatus(204, Put("backup/missed", agentToken, missed));
            await AssertStatus(409, Put("backup/missed", agentToken, missed), "DUPLICATE");
            await AssertStatus(403, Put("backup/missed", token, missed));
            // Single holds because no other test in this class records missed backups in the
            // shared database.
            var missedBackup = (await Json(Get("backup/missed", token))).EnumerateArray().Single();
            // The returned time is turned into UTC before comparing, so whatever offset the
            // response uses does not matter.
            Assert.Equal(missed.ScheduledTime, missedBackup.GetProperty("ScheduledTime").GetDateTime().ToUniversalTime());
            // Reading the missed list is for users; the agent token gets 403.
            await AssertStatus(403, Get("backup/missed", agentToken));
        }

        [Fact]
        public async Task ActivityFeed()
        {
            var (_, _, agentToken, token, configurationId) = await StartAgentWithConfiguration();
            int backupId = await StartScheduled(agentToken, configurationId);
            // The first activity entry for the configuration shows the StartScheduled state.
            Assert.Equal("StartScheduled", (await Json(Get($"backup/activity/{configurationId}", token)))[0].GetProperty("CurrentState").GetString());
            Assert.Contains(backupId, (await Json(Get("activity", token))).EnumerateArray().Select(i => i.GetProperty("EntityId").GetInt32()));
            Assert.Equal("Nightly", await Field(Get($"activity/item/backup/{backupId}", token), "BackupConfigurationName"));
            // Both an unknown backup id and a restore id this class never creates give 404.
            await AssertStatus(404, Get("activity/item/backup/99999", token), "NOT_FOUND");
            await AssertStatus(404, Get("activity/item/restore/1", token));
        }

        [Fact]
        public async Task BrowseBackup()
        {
            var (_, machineAgentId, agentToken, token, configurationId) = await StartAgentWithConfiguration();
            // A real temporary folder holding one file gives the browse something to list on this
            // machine; the pattern is the folder path, escaped for the form.
            string folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "restore-me.txt"), "data");
            var browse = new { MachineAgentId = machineAgentId, EntityId = await RunBackup(agentToken, configurationId), Pattern = Uri.EscapeDataString(folder), SourceDatacenter = "" };
            // The browse result comes back as one string that contains the file name.
            Assert.Contains("restore-me.txt", (await Json(Post("backup-configuration/browse", token, form: browse))).GetString());
            Directory.Delete(folder, true);
            // with copies the anonymous object with only SourceDatacenter changed, and naming ORD
            // is refused with 400; the folder is already gone, but this call and the next expect
            // refusals anyway.
            await AssertStatus(400, Post("backup-configuration/browse", token, form: browse with { SourceDatacenter = "ORD" }));
            await AssertStatus(200, Post("agent/shutdown", agentToken));
            // Once the agent is shut down the browse cannot start.
            await AssertStatus(400, Post("backup-configuration/browse", token, form: browse), "BACKUP_CANNOT_START");
        }

        [Fact]
        public async Task AgentBusyAndVaultSize()
        {
            var (_, machineAgentId, agentToken, token, configurationId) = await StartAgentWithConfiguration();
            int backupId = await StartScheduled(agentToken, configurationId);
            // A started, unreported backup makes the agent busy; the route returns a bare boolean,
            // which ToString renders as "True".
            Assert.Equal("True", (await Json(Get($"agent/busy/{machineAgentId}", token))).ToString());
            await AssertStatus(204, Put("backup/report", agentToken, Report(backupId, configurationId)));
            Assert.Equal("False", (await Json(Get($"agent/busy/{machineAgentId}", token))).ToString());
            await AssertStatus(400, Get("agent/busy/0", token));
            // The single reported backup of 3565158 bytes is 3.3999996 units of 1048576 bytes,
            // shown as "3.4 MB".
            Assert.Equal("3.4 MB", await Field(Get($"agent/{machineAgentId}", token), "VaultSize"));
            // Once a backup exists, a move to ORD is refused with its own message.
            await AssertStatus(400, Post($"agent/{machineAgentId}", token, new { BackupDatacenter = "ORD" }), "Changing backup center not allowed.");
        }

        private async Task<(string AgentKey, int MachineAgentId, string AgentToken, string Token, int ConfigurationId)> StartAgentWithConfiguration()
        {
            var (agentKey, machineAgentId, agentToken, token) = await StartAgent();
            // Adds the standard configuration to a started agent, so each test begins with an
            // online agent and one configuration.
            return (agentKey, machineAgentId, agentToken, token, await CreateConfiguration(token, machineAgentId));
        }

        /// <summary>
        /// Reads the backup's State through the user token.
        /// </summary>
        private Task<string> State(int backupId, string token) => Field(Get($"backup/{backupId}", token), "State");

        private static int[] BackupIds(JsonElement backups) => backups.EnumerateArray().Select(b => b.GetProperty("BackupId").GetInt32()).ToArray();

        private async Task<int> StartScheduled(string agentToken, int configurationId)
        {
            // Uses the agent token; the response body is the bare id.
            return (await Json(Put("backup/startscheduled", agentToken, new { BackupConfigurationId = configurationId }))).GetInt32();
        }

        private async Task<int> RunBackup(string agentToken, int configurationId)
        {
            // Reports right after starting, skipping the queued, preparing and in-progress steps,
            // which the API accepts.
            int backupId = await StartScheduled(agentToken, configurationId);
            await AssertStatus(204, Put("backup/report", agentToken, Report(backupId, configurationId)));
            return backupId;
        }

        private static object Report(int backupId, int configurationId)
        {
            // CurrentState goes as the enum's number. The times are an hour apart and carry no UTC
            // kind; BytesBackedUp and SnapshotId 7 are the values read back later as the vault
            // size and snapshot.
            return new
            {
                BackupId = backupId, BackupConfigurationId = configurationId, CurrentState = (int)Backup.BackupState.Completed,
                StartedTime = new DateTime(2026, 12, 1, 1, 0, 0), EndedTime = new DateTime(2026, 12, 1, 2, 0, 0), BytesBackedUp = 3565158, SnapshotId = 7
            };
        }
    }
}
