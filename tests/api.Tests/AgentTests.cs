using System.Collections.Generic;
using System.Linq;
using System.Net;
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
            var (agentKey, machineAgentId) = await Register();
            Assert.NotEmpty(agentKey);
            Assert.True(machineAgentId > 0);
            await AssertStatus(HttpStatusCode.BadRequest, Send(HttpMethod.Post, "v1.0/agent/register", json: Registration(flavor: "Unknown"), headers: AgentHeaders()), "Invalid Flavor");
            await AssertStatus(HttpStatusCode.BadRequest, Send(HttpMethod.Post, "v1.0/agent/register", await SignIn(), Registration(), headers: AgentHeaders()), "not both");
            await AssertStatus(HttpStatusCode.Unauthorized, Send(HttpMethod.Post, "v1.0/agent/register", json: Registration(password: "wrong"), headers: AgentHeaders()));
            var noMachineName = AgentHeaders();
            noMachineName.Remove("X-MachineName");
            await AssertStatus(HttpStatusCode.BadRequest, Send(HttpMethod.Post, "v1.0/agent/register", json: Registration(), headers: noMachineName), "MachineName");

            var byToken = await Json(await Send(HttpMethod.Post, "v1.0/agent/register", await SignIn(), Registration(password: null), headers: AgentHeaders()));
            Assert.NotEmpty(byToken.GetProperty("AgentKey").GetString());
        }

        [Fact]
        public async Task AuthenticateAgent()
        {
            var (agentKey, machineAgentId) = await Register("192.0.2.10");
            var headers = AgentHeaders("web-01");
            var ticket = await Json(await Send(HttpMethod.Post, "v1.0/agent/auth", json: new { Username = "alice", AgentKey = agentKey, AgentVersion = "2.1", IpAddresses = "192.0.2.10", Region = "ORD" }, headers: headers));
            Assert.NotEmpty(ticket.GetProperty("AuthToken").GetString());
            var agent = await Details(machineAgentId);
            Assert.Equal("web-01", agent.GetProperty("MachineName").GetString());
            Assert.Equal("2.1", agent.GetProperty("AgentVersion").GetString());
            Assert.Equal("ORD", agent.GetProperty("Datacenter").GetString());
            Assert.False(agent.GetProperty("IsDisabled").GetBoolean());

            await AssertStatus(HttpStatusCode.Forbidden, Send(HttpMethod.Post, "v1.0/agent/auth", json: new { Username = "alice", AgentKey = "unknown" }, headers: headers));
            await AssertStatus(HttpStatusCode.Forbidden, Send(HttpMethod.Post, "v1.0/agent/auth", json: new { Username = "bob", AgentKey = agentKey }, headers: headers));
        }

        [Fact]
        public async Task ServerOwnershipAndDeletedHostServer()
        {
            var (agentKey, _) = await Register("192.0.2.10");
            await AssertStatus(HttpStatusCode.Unauthorized, AgentAuth(agentKey, "192.0.2.99"), "SERVER_OWNERSHIP_FAILED");
            Database.Execute("UPDATE MachineAgent SET HostServerId = 'srv-bob-db' WHERE AgentKey = @agentKey", new { agentKey });
            await AssertStatus(HttpStatusCode.Unauthorized, AgentAuth(agentKey, "192.0.2.30"), "SERVER_OWNERSHIP_FAILED");

            var (deletedHostKey, deletedHostId) = await Register("192.0.2.20");
            await Json(await AgentAuth(deletedHostKey, "192.0.2.20"));
            var agent = await Details(deletedHostId);
            Assert.True(agent.GetProperty("IsDisabled").GetBoolean());
            Assert.Equal("DELETED", agent.GetProperty("HostServerStatus").GetString());
        }

        [Fact]
        public async Task StartupAndShutdown()
        {
            var (agentKey, machineAgentId) = await Register();
            string token = await SignInAgent(agentKey);
            await AssertStatus(HttpStatusCode.OK, Send(HttpMethod.Post, "v1.0/agent/startup", token));
            Assert.Equal("ACTIVE", (await Details(machineAgentId)).GetProperty("Status").GetString());
            await AssertStatus(HttpStatusCode.OK, Send(HttpMethod.Post, "v1.0/agent/shutdown", token));
            Assert.Equal("INACTIVE", (await Details(machineAgentId)).GetProperty("Status").GetString());
            var kronosEvent = JsonDocument.Parse(KronosService.Events.Last()).RootElement;
            Assert.Equal("AGENT_SHUTDOWN", kronosEvent.GetProperty("EventType").GetString());
            Assert.Equal(machineAgentId, kronosEvent.GetProperty("MachineAgentId").GetInt32());
            Assert.NotEqual(default, kronosEvent.GetProperty("WebRequestGuid").GetGuid());
            await AssertStatus(HttpStatusCode.Forbidden, Send(HttpMethod.Post, "v1.0/agent/startup", await SignIn()));
        }

        [Fact]
        public async Task EnableAgent()
        {
            var (_, machineAgentId) = await Register();
            string token = await SignIn();
            await AssertStatus(HttpStatusCode.NoContent, Send(HttpMethod.Post, "v1.0/agent/enable", token, form: new() { ["MachineAgentId"] = machineAgentId.ToString(), ["Enable"] = "false" }));
            Assert.True((await Details(machineAgentId)).GetProperty("IsDisabled").GetBoolean());
            await AssertStatus(HttpStatusCode.NoContent, Send(HttpMethod.Post, "v1.0/agent/enable", token, form: new() { ["MachineAgentId"] = machineAgentId.ToString(), ["Enable"] = "true" }));
            Assert.False((await Details(machineAgentId)).GetProperty("IsDisabled").GetBoolean());
        }

        [Fact]
        public async Task AgentDetails()
        {
            var (agentKey, machineAgentId) = await Register("192.0.2.11");
            string token = await SignIn();
            var agent = await Details(machineAgentId);
            Assert.Equal("0 KB", agent.GetProperty("VaultSize").GetString());
            Assert.Equal("ACTIVE", agent.GetProperty("HostServerStatus").GetString());
            await AssertStatus(HttpStatusCode.BadRequest, Send(HttpMethod.Get, "v1.0/agent/0", token));
            await AssertStatus(HttpStatusCode.NotFound, Send(HttpMethod.Get, "v1.0/agent/99999", token));
            var own = await Json(await Send(HttpMethod.Get, "v1.0/agent", await SignInAgent(agentKey, "192.0.2.11")));
            Assert.Equal(machineAgentId, own.GetProperty("MachineAgentId").GetInt32());
            var byServer = await Json(await Send(HttpMethod.Get, "v1.0/agent/server/srv-alice-web", token));
            Assert.Equal("srv-alice-web", byServer.GetProperty("HostServerId").GetString());
            await AssertStatus(HttpStatusCode.NotFound, Send(HttpMethod.Get, "v1.0/agent/server/srv-none", token));
        }

        [Fact]
        public async Task UpdateAgentStorageAndServiceNet()
        {
            var (agentKey, machineAgentId) = await Register();
            string token = await SignIn();
            var agent = await Json(await Send(HttpMethod.Post, $"v1.0/agent/{machineAgentId}", token, new { BackupDatacenter = "DFW", UseServiceNet = true }));
            Assert.True(agent.GetProperty("UseServiceNet").GetBoolean());
            Assert.Contains(RSEService.GetEvents(agentKey, 0), e => e.type == "ConfigurationChanged");

            agent = await Json(await Send(HttpMethod.Post, $"v1.0/agent/{machineAgentId}", token, new { BackupDatacenter = "ORD", UseServiceNet = true }));
            Assert.Equal("ORD", agent.GetProperty("StorageLocation").GetString());
            Assert.False(agent.GetProperty("UseServiceNet").GetBoolean());

            await AssertStatus(HttpStatusCode.BadRequest, Send(HttpMethod.Post, $"v1.0/agent/{machineAgentId}", token, new { BackupDatacenter = "LON" }), "Cannot change backup data center");
            await AssertStatus(HttpStatusCode.BadRequest, Send(HttpMethod.Post, $"v1.0/agent/{machineAgentId}", token, new { BackupDatacenter = "NOWHERE" }), "Invalid Datacenter");

            var racker = await Json(await Send(HttpMethod.Post, "v1.0/auth/racker", json: new { RackerName = "racker", RackerPassword = "racker-password", Username = "alice" }));
            agent = await Json(await Send(HttpMethod.Post, $"v1.0/agent/{machineAgentId}", racker.GetProperty("AuthToken").GetString(), new { BackupDatacenter = "DFW", UseServiceNet = true }));
            Assert.False(agent.GetProperty("UseServiceNet").GetBoolean());
        }

        [Fact]
        public async Task DeleteAgent()
        {
            var (agentKey, machineAgentId) = await Register();
            string token = await SignIn();
            await AssertStatus(HttpStatusCode.OK, Send(HttpMethod.Post, "v1.0/agent/startup", await SignInAgent(agentKey)));
            await AssertStatus(HttpStatusCode.NoContent, Send(HttpMethod.Post, "v1.0/agent/delete", token, form: new() { ["MachineId"] = machineAgentId.ToString() }));
            var agent = await Details(machineAgentId);
            Assert.True(agent.GetProperty("IsDeleted").GetBoolean());
            Assert.Equal("INACTIVE", agent.GetProperty("Status").GetString());
            await AssertStatus(HttpStatusCode.Forbidden, Send(HttpMethod.Post, "v1.0/agent/delete", token, form: new() { ["MachineAgentId"] = "99999" }));
        }

        [Fact]
        public async Task MigrateVault()
        {
            var (_, sourceId) = await Register();
            var (_, destinationId) = await Register();
            string token = await SignIn();
            await Json(await Send(HttpMethod.Post, $"v1.0/agent/{sourceId}", token, new { BackupDatacenter = "IAD" }));
            await AssertStatus(HttpStatusCode.OK, Send(HttpMethod.Put, "v1.0/agent/migratevault", token, new { SourceMachineAgentId = sourceId, DestinationMachineAgentId = destinationId }));
            Assert.Equal("IAD", (await Details(destinationId)).GetProperty("StorageLocation").GetString());

            var (_, otherAccountId) = await Register(username: "bob", password: "bob-api-key-0002");
            await AssertStatus(HttpStatusCode.Forbidden, Send(HttpMethod.Put, "v1.0/agent/migratevault", token, new { SourceMachineAgentId = sourceId, DestinationMachineAgentId = otherAccountId }));
            await Send(HttpMethod.Post, "v1.0/agent/delete", token, form: new() { ["MachineAgentId"] = destinationId.ToString() });
            await AssertStatus(HttpStatusCode.Forbidden, Send(HttpMethod.Put, "v1.0/agent/migratevault", token, new { SourceMachineAgentId = sourceId, DestinationMachineAgentId = destinationId }));
        }
    }
}
