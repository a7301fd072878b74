/*
 * Tests for backup configurations: creating, reading, listing, updating, enabling and deleting
 * them through the API, listing a machine's databases, and a theory over BackupManager's next-run
 * calculation. The API tests register a fresh agent and use the standard nightly configuration
 * from ApiTest. The theory calls the schedule method directly with a fixed clock and no database.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Dorrevio.Net.Managers.Backups;
using Dorrevio.Net.Models;
using Xunit;

namespace api.Tests
{
    public class BackupConfigurationTests : ApiTest
    {
        public BackupConfigurationTests(ApiFactory factory) : base(factory) { }

        [Fact]
        public async Task CreateBackupConfiguration()
        {
            var (_, machineAgentId) = await Register();
            string token = await SignIn();
            var configuration = await Json(Post("backup-configuration", token, Configuration(machineAgentId)));
            Assert.Equal("/home/tmp", configuration.GetProperty("Exclusions")[0].GetProperty("FilePath").GetString());
            Assert.Equal("ops@example.com", configuration.GetProperty("NotifyRecipients").GetString());
            // A new daily configuration gets a next run time in the future.
            Assert.True(configuration.GetProperty("NextScheduledRunTime").GetDateTime() > DateTime.UtcNow);
            // A body without a name is refused, and the message names the missing field.
            await AssertStatus(400, Post("backup-configuration", token, new { MachineAgentId = machineAgentId, Inclusions = new object[0] }), "BackupConfigurationName");
            await Post("agent/delete", token, form: new { MachineAgentId = machineAgentId });
            // Once the agent is deleted, creating a configuration for it fails with
            // MACHINE_DELETED.
            await AssertStatus(400, Post("backup-configuration", token, Configuration(machineAgentId)), "MACHINE_DELETED");
        }

        [Fact]
        public async Task ReadAndListConfigurations()
        {
            var (_, machineAgentId) = await Register();
            string token = await SignIn();
            int id = await CreateConfiguration(token, machineAgentId);
            Assert.Equal("Nightly", await Field(Get($"backup-configuration/{id}", token), "BackupConfigurationName"));
            await AssertStatus(404, Get("backup-configuration/99999", token));
            // Listing is scoped to the caller's account: the other user's list must not hold this
            // id.
            Assert.Contains(id, Ids(await Json(Get("backup-configuration", token))));
            Assert.DoesNotContain(id, Ids(await Json(Get("backup-configuration", await SignIn("bob", "bob-api-key-0002")))));
            // The per-agent list holds exactly this one id because each test registers its own
            // agent.
            Assert.Equal(new[] { id }, Ids(await Json(Get($"backup-configuration/system/{machineAgentId}", token))));
        }

        [Fact]
        public async Task UpdateConfiguration()
        {
            var (_, machineAgentId) = await Register();
            string token = await SignIn();
            int id = await CreateConfiguration(token, machineAgentId);
            var update = new
            {
                BackupConfigurationId = id, MachineAgentId = machineAgentId, BackupConfigurationName = "Weekly", Frequency = "Weekly", StartTimeHour = 1, DayOfWeekId = 6,
                NotifyRecipients = "boss@example.com", Inclusions = new[] { new { FilePath = "/srv" } }
            };
            // The update switches to weekly and replaces the inclusions; DayOfWeekId 6 puts the
            // next run on a Saturday, in line with the theory below, where 3 is Wednesday and 1 is
            // Monday.
            await AssertStatus(200, Put($"backup-configuration/{id}", token, update));
            var configuration = await Json(Get($"backup-configuration/{id}", token));
            Assert.Equal("Weekly", configuration.GetProperty("BackupConfigurationName").GetString());
            Assert.Equal("/srv", configuration.GetProperty("Inclusions")[0].GetProperty("FilePath").GetString());
            Assert.Equal(DayOfWeek.Saturday, configuration.GetProperty("NextScheduledRunTime").GetDateTime().DayOfWeek);
            Assert.Equal("boss@example.com", configuration.GetProperty("NotifyRecipients").GetString());
        }

        [Fact]
        public async Task EnableAndDeleteConfiguration()
        {
            var (_, machineAgentId) = await Register();
            string token = await SignIn();
            int id = await CreateConfiguration(token, machineAgentId);
            // Disabling answers with the configuration, now IsActive false.
            Assert.Equal("False", await Field(Post($"backup-configuration/enable/{id}", token, form: new { Enable = false }), "IsActive"));
            // After the delete the configuration is gone both from single reads, which give 404,
            // and from the list.
            await AssertStatus(200, Send(HttpMethod.Delete, $"backup-configuration/{id}", token));
            await AssertStatus(404, Get($"backup-configuration/{id}", token));
            Assert.DoesNotContain(id, Ids(await Json(Get("backup-configuration", token))));
        }

        [Fact]
        public async Task InstanceDatabases()
        {
            var (_, machineAgentId) = await Register(machineName: "db-host-01");
            string token = await SignIn();
            // The configuration is made on an agent registered as db-host-01, and its databases
            // are expected to be exactly these two names in this order.
            var databases = await Json(Get($"backup-configuration/databases/{await CreateConfiguration(token, machineAgentId)}", token));
            Assert.Equal(new[] { "orders", "customers" }, databases.EnumerateArray().Select(d => d.GetProperty("name").GetString()));
            // An unknown configuration id gives an empty array rather than an error.
            Assert.Equal(0, (await Json(Get("backup-configuration/databases/0", token))).GetArrayLength());
        }

        /// <summary>
        /// Rows run from a fixed Wednesday 09:30 UTC: Manually gives null; hourly from 00:15 every
        /// 4 hours gives 04:15, 08:15, then 12:15 next; daily 22:30 is still ahead today, while
        /// daily 09:00 has passed and rolls to tomorrow; weekly Wednesday 10:00 is later today,
        /// weekly Wednesday 09:00 rolls a whole week, and weekly Monday 09:00 lands on the coming
        /// Monday.
        /// </summary>
        [Theory]
        [InlineData(Frequency.Manually, 0, 0, 0, 0, null)]
        [InlineData(Frequency.Hourly, 0, 15, 0, 4, "2026-12-09 12:15")]
        [InlineData(Frequency.Daily, 22, 30, 0, 0, "2026-12-09 22:30")]
        [InlineData(Frequency.Daily, 9, 0, 0, 0, "2026-12-10 09:00")]
        [InlineData(Frequency.Weekly, 10, 0, 3, 0, "2026-12-09 10:00")]
        [InlineData(Frequency.Weekly, 9, 0, 3, 0, "2026-12-16 09:00")]
        [InlineData(Frequency.Weekly, 9, 0, 1, 0, "2026-12-14 09:00")]
        public void NextRunTime(Frequency frequency, int hour, int minute, int dayOfWeek, int hourInterval, string expected)
        {
            // Wednesday 2026-12-09, 09:30 UTC
            var now = new DateTime(2026, 12, 9, 9, 30, 0, DateTimeKind.Utc);
            var schedule = new BackupConfigurationSchedule { Frequency = frequency, StartTimeHour = hour, StartTimeMinute = minute, DayOfWeekId = dayOfWeek, HourInterval = hourInterval };
            // BackupManager is built with null, so this method must run without its dependency;
            // passing now explicitly keeps each expected time fixed.
            var next = new BackupManager(null).GetActiveBackupConfigurationScheduleTime(schedule, now).NextScheduledRunTime;
            // DateTime.Parse yields an unspecified kind, but DateTime equality compares only
            // ticks, so it still matches the UTC-based result.
            Assert.Equal(expected == null ? null : DateTime.Parse(expected), next);
        }

        private static int[] Ids(JsonElement configurations)
        {
            // Pulls BackupConfigurationId from each element of a list response.
            return configurations.EnumerateArray().Select(c => c.GetProperty("BackupConfigurationId").GetInt32()).ToArray();
        }
    }
}
