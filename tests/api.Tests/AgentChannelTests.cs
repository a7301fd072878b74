/*
 * Tests the agent endpoints over HTTP, acting both as the agent (with agentToken) and as its
 * account user (with token). StartAgent gives each test a fresh agent. The tests read RSEService
 * channels directly to check what the API posted to that agent. Calls that need the agent to
 * answer fail with AGENT_OFFLINE once the agent has shut down.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.ExternalAPIs.RSE;
using Xunit;

namespace api.Tests
{
    public class AgentChannelTests : ApiTest
    {
        public AgentChannelTests(ApiFactory factory) : base(factory) { }

        [Fact]
        public async Task FetchConfiguration()
        {
            var (_, machineAgentId, agentToken, token) = await StartAgent();
            var response = await Get("agent/configuration", agentToken);
            // Reads the first volume of the configuration that the agent fetched for itself.
            var volume = (await Json(Task.FromResult(response))).GetProperty("Volumes")[0];
            Assert.StartsWith("https://snet-storage.dfw.cloudfiles.example/v1/CF_100001/", volume.GetProperty("Uri").GetString());
            Assert.StartsWith("https://storage.dfw", volume.GetProperty("FailoverUri").GetString());
            // Equal ETags show that the agent's route and the user's by-id route serve the same
            // configuration version.
            Assert.Equal(response.Headers.ETag, (await Get($"agent/configuration/{machineAgentId}", token)).Headers.ETag);
            await AssertStatus(204, Put("agent/logging", token, new { MachineAgentId = machineAgentId, TheLoggingLevel = "Debug" }));
            // Changing the logging level must change the configuration's ETag.
            Assert.NotEqual(response.Headers.ETag, (await Get("agent/configuration", agentToken)).Headers.ETag);
            // A user token may not use the agent-only route, and an unknown machine agent id also
            // gives 403 here.
            await AssertStatus(403, Get("agent/configuration", token));
            await AssertStatus(403, Get("agent/configuration/99999", token));
        }

        [Fact]
        public async Task LoggingLevel()
        {
            var (agentKey, machineAgentId, _, token) = await StartAgent();
            // A new agent starts at the Info logging level.
            Assert.Equal("Info", (await Json(Get($"agent/logging/{machineAgentId}", token))).GetString());
            await AssertStatus(204, Put("agent/logging", token, new { MachineAgentId = machineAgentId, TheLoggingLevel = "Trace" }));
            // Changing the level posts ConfigurationChanged on the agent's channel.
            Assert.Equal("ConfigurationChanged", RSEService.GetEvents(agentKey, 0).Last().type);
            Assert.Equal("Trace", (await Json(Get($"agent/logging/{machineAgentId}", token))).GetString());
            // An unknown id gives 400 on this route, unlike the 403 on the configuration route.
            await AssertStatus(400, Get("agent/logging/99999", token));
        }

        [Fact]
        public async Task Events()
        {
            var (firstKey, firstId, _, token) = await StartAgent();
            var (secondKey, _, _, _) = await StartAgent();
            // One event on each channel lets the test check both that channels are kept apart and
            // that they are merged.
            RSEService.Post(firstKey, "Test", "{}");
            RSEService.Post(secondKey, "Test", "{}");
            var ids = (await Json(Get($"agent/events/{firstId}", token))).EnumerateArray().Select(e => e.GetProperty("id").GetInt32());
            // The per-agent route returns only the first agent's events, newest first, which is
            // the reverse of channel order.
            Assert.Equal(RSEService.GetEvents(firstKey, 0).Select(e => e.id).Reverse(), ids);
            var all = (await Json(Get("agent/events", token))).EnumerateArray().Select(e => e.GetProperty("id").GetInt32());
            // The account-wide route merges the channels of the caller's agents, so the second
            // agent's event appears in it.
            Assert.Contains(RSEService.GetEvents(secondKey, 0)[0].id, all);
            await AssertStatus(400, Get("agent/events/99999", token));
        }

        [Fact]
        public async Task LogRequestsAndUploads()
        {
            var (agentKey, machineAgentId, agentToken, token) = await StartAgent();
            string requestId = (await Json(Post($"agent/requestlog/{machineAgentId}", token))).GetString();
            // The RequestLogs event posted to the agent carries the returned request id.
            Assert.Contains(requestId, RSEService.GetEvents(agentKey, 0).Last().payload);
            // The row is created in STATE_REQUESTED before the agent does anything.
            Assert.Equal("STATE_REQUESTED", (await Json(Get($"agent/logfiles/{machineAgentId}/", token)))[0].GetProperty("State").GetString());
            await AssertStatus(204, Post("agent/logupload/finished", agentToken, new { RequestId = requestId }));
            Assert.Equal("STATE_FINISHED", await Field(Get($"agent/logfiles/{machineAgentId}/{requestId}", token), "State"));
            // A paused report after a finished one is rejected with 400.
            await AssertStatus(400, Post("agent/logupload/paused", agentToken, new { RequestId = requestId }));
            await AssertStatus(200, Post("agent/shutdown", agentToken));
            // Once the agent has shut down, a log request fails with AGENT_OFFLINE.
            await AssertStatus(400, Post($"agent/requestlog/{machineAgentId}", token), "AGENT_OFFLINE");
        }

        [Fact]
        public async Task BrowseFolder()
        {
            var (_, machineAgentId, agentToken, token) = await StartAgent();
            string folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "hello");
            // The pattern is URL-escaped for the form. The agent lists the folder on this machine,
            // so the file just written appears in the listing.
            Assert.Contains("notes.txt", (await Json(Post("agent/browse", token, form: new { EntityId = machineAgentId, Pattern = Uri.EscapeDataString(folder) }))).GetString());
            Directory.Delete(folder, true);
            await AssertStatus(200, Post("agent/shutdown", agentToken));
            await AssertStatus(400, Post("agent/browse", token, form: new { EntityId = machineAgentId }), "AGENT_OFFLINE");
        }

        [Fact]
        public async Task VolumeEncryption()
        {
            var (agentKey, machineAgentId, agentToken, token) = await StartAgent();
            var password = new { MachineAgentId = machineAgentId, EncryptedPasswordHex = "0A0B" };
            // Changing the password of a volume that is not encrypted is refused with 403.
            await AssertStatus(403, Post("agent/changeencryption", token, form: password));
            // The returned task id is the id of the EncryptVolume event, which the agent then
            // confirms.
            int taskId = (await Json(Post("agent/encrypt", token, form: password))).GetInt32();
            Assert.Equal("EncryptVolume", RSEService.GetEvents(agentKey, 0).Last().type);
            await AssertStatus(200, Post("agent/encryption/volumeencryptionenabled", agentToken, new { TaskId = taskId }));
            Assert.Equal("True", await Field(Get($"agent/{machineAgentId}", token), "IsEncrypted"));
            // Encrypting an already encrypted volume is rejected with 400.
            await AssertStatus(400, Post("agent/encrypt", token, form: password));
            taskId = (await Json(Post("agent/changeencryption", token, form: password with { EncryptedPasswordHex = "0C0D" }))).GetInt32();
            await AssertStatus(200, Post("agent/encryption/volumepasswordchanged", agentToken, new { TaskId = taskId }));
            // The stored task id is the one from the latest confirmation, here the password
            // change.
            Assert.Equal(taskId, Database.QueryFirst<int>("SELECT VolumePasswordTaskId FROM MachineAgent WHERE ID = @machineAgentId", new { machineAgentId }));
        }

        [Fact]
        public async Task VerifyVolumePassword()
        {
            var (_, machineAgentId, agentToken, token) = await StartAgent();
            // BackupId 0 verifies against the agent's own vault.
            var verify = new { MachineAgentId = machineAgentId, EncryptedPasswordHex = "0A0B", BackupId = 0 };
            await Json(Post("agent/encrypt", token, form: verify));
            await AssertStatus(200, Post("agent/encryption/volumeencryptionenabled", agentToken, new { TaskId = 1 }));
            await Json(Post("agent/changeencryption", token, form: verify with { EncryptedPasswordHex = "0C0D" }));
            // The old password no longer verifies, because the agent compares against the newest
            // password set for the volume, 0C0D.
            Assert.False((await Json(Post("agent/verifyvolumepassword", token, form: verify))).GetBoolean());
            int backupId = (await Json(Put("backup/startscheduled", agentToken, new { BackupConfigurationId = await CreateConfiguration(token, machineAgentId) }))).GetInt32();
            // With the id of a real backup, the new password verifies.
            Assert.True((await Json(Post("agent/verifyvolumepassword", token, form: verify with { EncryptedPasswordHex = "0C0D", BackupId = backupId }))).GetBoolean());
            await AssertStatus(200, Post("agent/shutdown", agentToken));
            await AssertStatus(400, Post("agent/verifyvolumepassword", token, form: verify), "AGENT_OFFLINE");
            // A MachineAgentId of 0 gives 400.
            await AssertStatus(400, Post("agent/verifyvolumepassword", token, form: verify with { MachineAgentId = 0 }));
        }
    }
}
