using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Xunit;

// The program keeps its database and sign-ins in process-wide state: one test class at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace api.Tests
{
    /// <summary>
    /// The program on a temporary database file of its own.
    /// </summary>
    public class ApiFactory : WebApplicationFactory<Program>
    {
        private readonly string _databaseFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseSetting("ConnectionStrings:Dorrevio", "Data Source=" + _databaseFile);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            SqliteConnection.ClearAllPools();
            File.Delete(_databaseFile);
        }
    }

    public abstract class ApiTest : IClassFixture<ApiFactory>
    {
        protected readonly HttpClient Client;

        protected ApiTest(ApiFactory factory)
        {
            Client = factory.CreateClient();
        }

        protected Task<HttpResponseMessage> Send(HttpMethod method, string path, string token = null, object json = null, Dictionary<string, string> form = null, Dictionary<string, string> headers = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (token != null)
            {
                request.Headers.Add("X-Auth-Token", token);
            }
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                request.Headers.Add(header.Key, header.Value);
            }
            request.Content = form != null ? new FormUrlEncodedContent(form) : json != null ? JsonContent.Create(json) : null;
            return Client.SendAsync(request);
        }

        protected static async Task<JsonElement> Json(HttpResponseMessage response)
        {
            Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }

        protected static async Task AssertStatus(HttpStatusCode expected, Task<HttpResponseMessage> request, string bodyContains = null)
        {
            var response = await request;
            string body = await response.Content.ReadAsStringAsync();
            Assert.True(expected == response.StatusCode, $"expected {expected}, got {(int)response.StatusCode}: {body}");
            Assert.Contains(bodyContains ?? "", body);
        }

        protected async Task<string> SignIn(string username = "alice", string apiKey = "alice-api-key-0001")
        {
            var ticket = await Json(await Send(HttpMethod.Post, "v1.0/auth/appuser", json: new { Username = username, ApiKey = apiKey }));
            return ticket.GetProperty("AuthToken").GetString();
        }

        protected static Dictionary<string, string> AgentHeaders(string machineName = "machine-01")
        {
            return new() { ["X-MachineName"] = machineName, ["X-Architecture"] = "x64", ["X-OperatingSystem"] = "Linux", ["X-OperatingSystemVersion"] = "6.1" };
        }

        protected static object Registration(string username = "alice", string password = "alice-api-key-0001", string ipAddresses = "192.0.2.99", string flavor = "Standard")
        {
            return new { Username = username, Password = password, RSAPublicKey = "key", IpAddresses = ipAddresses, Region = "DFW", Flavor = flavor, ServiceNetEnabled = "true" };
        }

        protected async Task<(string AgentKey, int MachineAgentId)> Register(string ipAddresses = "192.0.2.99", string username = "alice", string password = "alice-api-key-0001")
        {
            var agent = await Json(await Send(HttpMethod.Post, "v1.0/agent/register", json: Registration(username, password, ipAddresses), headers: AgentHeaders()));
            return (agent.GetProperty("AgentKey").GetString(), agent.GetProperty("MachineAgentId").GetInt32());
        }

        protected Task<HttpResponseMessage> AgentAuth(string agentKey, string ipAddresses = "192.0.2.99", string username = "alice")
        {
            return Send(HttpMethod.Post, "v1.0/agent/auth", json: new { Username = username, AgentKey = agentKey, AgentVersion = "2.0", IpAddresses = ipAddresses, Region = "DFW" }, headers: AgentHeaders());
        }

        protected async Task<string> SignInAgent(string agentKey, string ipAddresses = "192.0.2.99", string username = "alice")
        {
            return (await Json(await AgentAuth(agentKey, ipAddresses, username))).GetProperty("AuthToken").GetString();
        }

        protected static object Configuration(int machineAgentId)
        {
            return new
            {
                MachineAgentId = machineAgentId, BackupConfigurationName = "Nightly", Frequency = "Daily", StartTimeHour = 23, StartTimeMinute = 59,
                NotifyRecipients = "ops@example.com", NotifyFailure = true,
                Inclusions = new[] { new { FilePath = "/home", FileItemType = "Folder" } }, Exclusions = new[] { new { FilePath = "/home/tmp", FileItemType = "Folder" } }
            };
        }

        protected async Task<JsonElement> CreateConfiguration(string token, int machineAgentId)
        {
            return await Json(await Send(HttpMethod.Post, "v1.0/backup-configuration", token, Configuration(machineAgentId)));
        }

        protected async Task<JsonElement> Details(int machineAgentId)
        {
            return await Json(await Send(HttpMethod.Get, $"v1.0/agent/{machineAgentId}", await SignIn()));
        }
    }
}
