/*
 * Test host and request helpers for the test classes. ApiFactory starts the program against a
 * SQLite file of its own, and because ApiTest takes it as an xUnit class fixture, each test class
 * gets one factory, so the tests in a class share one database and its seeded users. The helpers
 * build on one another: Send makes every request, Get, Post and Put narrow it, Json, Field and
 * AssertStatus check the response, and SignIn, Register, SignInAgent and StartAgent chain calls
 * into ready-made users and agents.
 */
using System;
using System.IO;
using System.Linq;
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
    // The program on a temporary database file of its own.
    public class ApiFactory : WebApplicationFactory<Program>
    {
        /// <summary>
        /// A new GUID per factory gives each test class a distinct file in the temp folder.
        /// </summary>
        private readonly string _databaseFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // Replaces the Dorrevio connection string so the program opens this file instead of
            // its configured database.
            builder.UseSetting("ConnectionStrings:Dorrevio", "Data Source=" + _databaseFile);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // Pooled SQLite connections keep the file open; clearing the pools after the host is
            // disposed lets the delete go through.
            SqliteConnection.ClearAllPools();
            File.Delete(_databaseFile);
        }
    }

    public abstract class ApiTest : IClassFixture<ApiFactory>
    {
        protected readonly HttpClient Client;

        protected ApiTest(ApiFactory factory)
        {
            // The trailing slash matters: relative paths such as "agent/register" then resolve
            // under v1.0/, whereas without it the v1.0 segment would be replaced, and a path
            // starting with "/" would drop it as well.
            Client = factory.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("http://localhost/v1.0/") });
        }

        // A JSON body, or a form made of an object's properties.
        protected Task<HttpResponseMessage> Send(HttpMethod method, string path, string token = null, object json = null, object form = null, string machineName = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (token != null)
            {
                request.Headers.Add("X-Auth-Token", token);
            }
            if (machineName != null)
            {
                // Any request with a machine name also carries fixed architecture and
                // operating-system headers.
                request.Headers.Add("X-MachineName", machineName);
                request.Headers.Add("X-Architecture", "x64");
                request.Headers.Add("X-OperatingSystem", "Linux");
                request.Headers.Add("X-OperatingSystemVersion", "6.1");
            }
            // A form wins over a JSON body if both are given. Each property becomes text through
            // ToString, so booleans travel as "True" or "False" and a null property throws.
            request.Content = form != null ? new FormUrlEncodedContent(form.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(form).ToString()))
                : json != null ? JsonContent.Create(json) : null;
            return Client.SendAsync(request);
        }

        protected Task<HttpResponseMessage> Get(string path, string token) => Send(HttpMethod.Get, path, token);

        protected Task<HttpResponseMessage> Post(string path, string token, object json = null, object form = null) => Send(HttpMethod.Post, path, token, json, form);

        protected Task<HttpResponseMessage> Put(string path, string token, object json) => Send(HttpMethod.Put, path, token, json);

        protected static async Task<JsonElement> Json(Task<HttpResponseMessage> request)
        {
            var response = await request;
            string body = await response.Content.ReadAsStringAsync();
            // The failure message carries the status code and body, so a wrong answer shows its
            // reason.
            Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {body}");
            // A text/plain body is wrapped as a JSON string so callers can use GetString alike;
            // any other or missing content type is parsed as JSON, which fails on an empty body,
            // so 204 responses go through AssertStatus instead.
            return response.Content.Headers.ContentType?.MediaType == "text/plain" ? JsonSerializer.SerializeToElement(body) : JsonDocument.Parse(body).RootElement;
        }

        protected static async Task<string> Field(Task<HttpResponseMessage> request, string name)
        {
            // JsonElement.ToString gives a string's value, a number's raw text and "True" or
            // "False" for booleans, which is why tests compare fields with texts such as "True"
            // and "7".
            return (await Json(request)).GetProperty(name).ToString();
        }

        protected static async Task AssertStatus(int expected, Task<HttpResponseMessage> request, string bodyContains = "")
        {
            var response = await request;
            string body = await response.Content.ReadAsStringAsync();
            Assert.True(expected == (int)response.StatusCode, $"expected {expected}, got {(int)response.StatusCode}: {body}");
            // With the default empty bodyContains this always passes, so only the status is
            // checked.
            Assert.Contains(bodyContains, body);
        }

        protected async Task<string> SignIn(string username = "alice", string apiKey = "alice-api-key-0001")
        {
            // The defaults are the seeded main user; the returned AuthToken goes into X-Auth-Token
            // on later calls.
            return (await Json(Post("auth/appuser", null, new { Username = username, ApiKey = apiKey }))).GetProperty("AuthToken").GetString();
        }

        protected static object Registration(string username = "alice", string password = "alice-api-key-0001", string ipAddresses = "192.0.2.99", string flavor = "Standard")
        {
            // Password may be null when the caller sends a user token instead; IpAddresses is what
            // later agent sign-ins must match.
            return new { Username = username, Password = password, RSAPublicKey = "key", IpAddresses = ipAddresses, Region = "DFW", Flavor = flavor, ServiceNetEnabled = "true" };
        }

        protected async Task<(string AgentKey, int MachineAgentId)> Register(string ipAddresses = "192.0.2.99", string username = "alice", string password = "alice-api-key-0001", string machineName = "machine-01")
        {
            // Registration needs the machine-name header; the returned AgentKey is the agent's
            // credential for AgentAuth.
            var agent = await Json(Send(HttpMethod.Post, "agent/register", json: Registration(username, password, ipAddresses), machineName: machineName));
            return (agent.GetProperty("AgentKey").GetString(), agent.GetProperty("MachineAgentId").GetInt32());
        }

        protected Task<HttpResponseMessage> AgentAuth(string agentKey, string ipAddresses = "192.0.2.99", string username = "alice", string machineName = "machine-01")
        {
            // Returns the raw response so callers can check refusals; the IP sent here is compared
            // with the one given at registration.
            return Send(HttpMethod.Post, "agent/auth", json: new { Username = username, AgentKey = agentKey, AgentVersion = "2.0", IpAddresses = ipAddresses, Region = "DFW" }, machineName: machineName);
        }

        protected async Task<string> SignInAgent(string agentKey, string ipAddresses = "192.0.2.99")
        {
            return (await Json(AgentAuth(agentKey, ipAddresses))).GetProperty("AuthToken").GetString();
        }

        // A registered agent, signed in and started up, and its user's token.
        protected async Task<(string AgentKey, int MachineAgentId, string AgentToken, string Token)> StartAgent(string machineName = "machine-01")
        {
            // Order matters: the agent must be registered before it can sign in, and startup takes
            // the agent token, not the user's.
            var (agentKey, machineAgentId) = await Register(machineName: machineName);
            string agentToken = await SignInAgent(agentKey);
            await AssertStatus(200, Post("agent/startup", agentToken));
            return (agentKey, machineAgentId, agentToken, await SignIn());
        }

        protected static object Configuration(int machineAgentId)
        {
            // A daily schedule at 23:59 with one included folder and one excluded subfolder of it.
            return new
            {
                MachineAgentId = machineAgentId, BackupConfigurationName = "Nightly", Frequency = "Daily", StartTimeHour = 23, StartTimeMinute = 59,
                NotifyRecipients = "ops@example.com", NotifyFailure = true,
                Inclusions = new[] { new { FilePath = "/home", FileItemType = "Folder" } }, Exclusions = new[] { new { FilePath = "/home/tmp", FileItemType = "Folder" } }
            };
        }

        protected async Task<int> CreateConfiguration(string token, int machineAgentId)
        {
            // Posts this body with the user token and keeps only the new id.
            return (await Json(Post("backup-configuration", token, Configuration(machineAgentId)))).GetProperty("BackupConfigurationId").GetInt32();
        }
    }
}
