/*
 * Integration tests for the agent endpoints: registration, agent sign-in with its server-ownership
 * check, startup and shutdown, enable and delete, detail lookups, storage-location changes and
 * vault migration. Each test registers fresh agents through the ApiTest helpers, so real ids come
 * from the class's shared database and only invalid or unknown ids such as 0 or 99999 are written
 * out. Some checks read side channels instead of the API: KronosService.Events,
 * RSEService.GetEvents and a direct Database.Execute update that bypasses the endpoints.
 */
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.ExternalAPIs.Kronos;
using Dorrevio.Net.ExternalAPIs.RSE;
using Xunit;

namespace api.Tests
{
    public class AgentTests : ApiTest
    {
        public AgentTests(ApiFactory factory) : base(factory) { }

        [Fact]
        public async Task RegisterAgent()
        {
            Assert.True((await Register()).MachineAgentId > 0);
            // With a user token in X-Auth-Token the password may be null; Json fails the test
            // unless the status is a success, while sending both a token and a password is refused
            // below with "not both".
            await Json(Send(HttpMethod.Post, "agent/register", await SignIn(), Registration(password: null), machineName: "m"));
            await AssertStatus(400, Send(HttpMethod.Post, "agent/register", json: Registration(flavor: "Unknown"), machineName: "m"), "Invalid Flavor");
            await AssertStatus(400, Send(HttpMethod.Post, "agent/register", await SignIn(), Registration(), machineName: "m"), "not both");
            await AssertStatus(401, Send(HttpMethod.Post, "agent/register", json: Registration(password: "wrong"), machineName: "m"));
            // Without a machine name Send omits X-MachineName and the platform headers, and the
            // server's 400 names MachineName.
            await AssertStatus(400, Send(HttpMethod.Post, "agent/register", json: Registration()), "MachineName");
        }

        [Fact]
        public async Task AuthenticateAgentAndCheckServerOwnership()
        {
            // Sign-in must come from the IP given at registration; the machine name sent on
            // sign-in replaces the registered one, as the read that follows shows.
            var (agentKey, machineAgentId) = await Register("192.0.2.10");
            await Json(AgentAuth(agentKey, "192.0.2.10", machineName: "web-01"));
            Assert.Equal("web-01", await Field(Get($"agent/{machineAgentId}", await SignIn()), "MachineName"));
            // An unknown agent key gets 403, while a known key from a different IP gets 401 with
            // SERVER_OWNERSHIP_FAILED.
            await AssertStatus(403, AgentAuth("unknown"));
            await AssertStatus(401, AgentAuth(agentKey, "192.0.2.99"), "SERVER_OWNERSHIP_FAILED");
            // Writes straight to the table to point the agent at a different host server, after
            // which a sign-in from yet another IP is also refused.
            Database.Execute("UPDATE MachineAgent SET HostServerId = 'srv-bob-db' WHERE AgentKey = @agentKey", new { agentKey });
            await AssertStatus(401, AgentAuth(agentKey, "192.0.2.30"), "SERVER_OWNERSHIP_FAILED");

            // This second agent's sign-in succeeds, yet the agent reads back as disabled
            // afterwards.
            var (deletedHostKey, deletedHostId) = await Register("192.0.2.20");
            await Json(AgentAuth(deletedHostKey, "192.0.2.20"));
            Assert.Equal("True", await Field(Get($"agent/{deletedHostId}", await SignIn()), "IsDisabled"));
        }

        [Fact]
        public async Task StartupAndShutdown()
        {
            // StartAgent has already posted agent/startup with the agent token, so the status is
            // ACTIVE before any shutdown.
            var (_, machineAgentId, agentToken, token) = await StartAgent();
            Assert.Equal("ACTIVE", await Field(Get($"agent/{machineAgentId}", token), "Status"));
            await AssertStatus(200, Post("agent/shutdown", agentToken));
            Assert.Equal("INACTIVE", await Field(Get($"agent/{machineAgentId}", token), "Status"));
            // Events holds serialised JSON strings; taking the last one is reliable because test
            // parallelization is off and the shutdown is the final call here.
            var kronosEvent = JsonDocument.Parse(KronosService.Events.Last()).RootElement;
            Assert.Equal("AGENT_SHUTDOWN", kronosEvent.GetProperty("EventType").GetString());
            Assert.Equal(machineAgentId, kronosEvent.GetProperty("MachineAgentId").GetInt32());
            // The request Guid must have been filled in, not left at its default.
            Assert.NotEqual(default, kronosEvent.GetProperty("WebRequestGuid").GetGuid());
        }

        [Fact]
        public async Task EnableAgent()
        {
            var (_, machineAgentId) = await Register();
            string token = await SignIn();
            // Form values are built with ToString, so Enable travels as "False"; the 204 has no
            // body, hence AssertStatus rather than Json.
            await AssertStatus(204, Post("agent/enable", token, form: new { MachineAgentId = machineAgentId, Enable = false }));
            Assert.Equal("True", await Field(Get($"agent/{machineAgentId}", token), "IsDisabled"));
        }

        [Fact]
        public async Task AgentDetails()
        {
            var (agentKey, machineAgentId) = await Register("192.0.2.11");
            string token = await SignIn();
            // A freshly registered agent with no backups reports its vault size as the text "0
            // KB".
            Assert.Equal("0 KB", await Field(Get($"agent/{machineAgentId}", token), "VaultSize"));
            // Id 0 is refused as invalid with 400, while a well-formed but unknown id gives 404.
            await AssertStatus(400, Get("agent/0", token));
            await AssertStatus(404, Get("agent/99999", token));
            // Without an id, the route returns the agent behind the agent token; SignInAgent must
            // pass the registration IP or ownership fails.
            Assert.Equal($"{machineAgentId}", await Field(Get("agent", await SignInAgent(agentKey, "192.0.2.11")), "MachineAgentId"));
            // Looking up by server id is expected to find this agent; an unknown server id gives
            // 404.
            Assert.Equal($"{machineAgentId}", await Field(Get("agent/server/srv-alice-web", token), "MachineAgentId"));
            await AssertStatus(404, Get("agent/server/srv-none", token));
        }

        [Fact]
        public async Task UpdateAgentStorageAndServiceNet()
        {
            var (agentKey, machineAgentId) = await Register();
            string token = await SignIn();
            // Keeping the DFW region from registration leaves ServiceNet on and queues a
            // ConfigurationChanged event for the agent in RSE.
            Assert.Equal("True", await Field(Post($"agent/{machineAgentId}", token, new { BackupDatacenter = "DFW", UseServiceNet = true }), "UseServiceNet"));
            Assert.Equal("ConfigurationChanged", RSEService.GetEvents(agentKey, 0).Last().type);
            // Moving storage to ORD is accepted, but ServiceNet comes back false even though true
            // was requested.
            var agent = await Json(Post($"agent/{machineAgentId}", token, new { BackupDatacenter = "ORD", UseServiceNet = true }));
            Assert.Equal("ORD", agent.GetProperty("StorageLocation").GetString());
            Assert.False(agent.GetProperty("UseServiceNet").GetBoolean());
            // After one move, a further move to LON is refused; an unrecognised name is refused
            // with "Invalid Datacenter".
            await AssertStatus(400, Post($"agent/{machineAgentId}", token, new { BackupDatacenter = "LON" }), "Cannot change backup data center");
            await AssertStatus(400, Post($"agent/{machineAgentId}", token, new { BackupDatacenter = "NOWHERE" }), "Invalid Datacenter");
            // A racker token acting for the user can move the agent back to DFW, yet ServiceNet
            // again reads back false.
            string racker = await Field(Post("auth/racker", null, new { RackerName = "racker", RackerPassword = "racker-password", Username = "alice" }), "AuthToken");
            Assert.Equal("False", await Field(Post($"agent/{machineAgentId}", racker, new { BackupDatacenter = "DFW", UseServiceNet = true }), "UseServiceNet"));
        }

        [Fact]
        public async Task DeleteAgent()
        {
            var (_, machineAgentId, _, token) = await StartAgent();
            await AssertStatus(204, Post("agent/delete", token, form: new { MachineId = machineAgentId }));
            // A deleted agent can still be read: it is flagged IsDeleted and its status has
            // dropped from ACTIVE to INACTIVE.
            var agent = await Json(Get($"agent/{machineAgentId}", token));
            Assert.True(agent.GetProperty("IsDeleted").GetBoolean());
            Assert.Equal("INACTIVE", agent.GetProperty("Status").GetString());
            // An unknown id gets 403 here, not 404.
            await AssertStatus(403, Post("agent/delete", token, form: new { MachineAgentId = 99999 }));
        }

        [Fact]
        public async Task MigrateVault()
        {
            // Source and destination belong to the signed-in user; the third agent belongs to
            // another user and serves only as a forbidden destination.
            var (_, sourceId) = await Register();
            var (destinationKey, destinationId) = await Register();
            var (_, otherAccountId) = await Register(username: "bob", password: "bob-api-key-0002");
            string token = await SignIn();
            int configurationId = await CreateConfiguration(token, sourceId);
            // The source's first volume FailoverUri identifies its vault; after migration the
            // destination must report that same vault and have inherited the source's backup
            // configuration.
            string vault = (await Json(Get($"agent/configuration/{sourceId}", token))).GetProperty("Volumes")[0].GetProperty("FailoverUri").GetString();
            await AssertStatus(200, Put("agent/migratevault", token, new { SourceMachineAgentId = sourceId, DestinationMachineAgentId = destinationId }));
            var configuration = await Json(Get($"agent/configuration/{destinationId}", token));
            Assert.Equal(vault, configuration.GetProperty("Volumes")[0].GetProperty("FailoverUri").GetString());
            Assert.Equal(configurationId, configuration.GetProperty("BackupConfigurations")[0].GetProperty("Config").GetProperty("BackupConfigurationId").GetInt32());

            // Each refusal is 403: a destination in another account, a source id of 0, and, once
            // the source is deleted, the deleted agent as destination.
            await AssertStatus(403, Put("agent/migratevault", token, new { SourceMachineAgentId = sourceId, DestinationMachineAgentId = otherAccountId }));
            await AssertStatus(403, Put("agent/migratevault", token, new { SourceMachineAgentId = 0, DestinationMachineAgentId = destinationId }));
            await Post("agent/delete", token, form: new { MachineAgentId = sourceId });
            await AssertStatus(403, Put("agent/migratevault", token, new { SourceMachineAgentId = destinationId, DestinationMachineAgentId = sourceId }));
            // After the destination agent reports volume encryption, migrating onto it fails with
            // 400 and ENCRYPTED_AGENT rather than 403, even though the source is by now deleted.
            await AssertStatus(200, Post("agent/encryption/volumeencryptionenabled", await SignInAgent(destinationKey), new { TaskId = 1 }));
            await AssertStatus(400, Put("agent/migratevault", token, new { SourceMachineAgentId = sourceId, DestinationMachineAgentId = destinationId }), "ENCRYPTED_AGENT");
        }
    }
}
