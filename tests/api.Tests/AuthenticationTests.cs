using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace api.Tests
{
    public class AuthenticationTests : ApiTest
    {
        public AuthenticationTests(ApiFactory factory) : base(factory) { }

        [Fact]
        public async Task AppUserSignsInWithApiKey()
        {
            Assert.NotEmpty(await SignIn());
            await AssertStatus(HttpStatusCode.Unauthorized, Send(HttpMethod.Post, "v1.0/auth/appuser", json: new { Username = "alice", ApiKey = "wrong" }));
            await AssertStatus(HttpStatusCode.BadRequest, Send(HttpMethod.Post, "v1.0/auth/appuser", json: new { Username = "", ApiKey = "alice-api-key-0001" }), "Username field is required");
            await AssertStatus(HttpStatusCode.Unauthorized, Send(HttpMethod.Post, "v1.0/auth/appuser", json: new { Username = "carol", ApiKey = "carol-api-key-0003" }));
        }

        [Fact]
        public async Task SsoTakesAnIssuedToken()
        {
            string token = await SignIn();
            var ticket = await Json(await Send(HttpMethod.Post, "v1.0/auth/sso", json: new { Token = token }));
            Assert.Equal("100001", ticket.GetProperty("Account").GetString());
            await AssertStatus(HttpStatusCode.Unauthorized, Send(HttpMethod.Post, "v1.0/auth/sso", json: new { Token = "unknown" }));
        }

        [Fact]
        public async Task RackerActsForAUser()
        {
            var ticket = await Json(await Send(HttpMethod.Post, "v1.0/auth/racker", json: new { RackerName = "racker", RackerPassword = "racker-password", Username = "bob" }));
            Assert.True(ticket.GetProperty("IsPrivilegedUser").GetBoolean());
            Assert.Equal("100002", ticket.GetProperty("Account").GetString());
            await AssertStatus(HttpStatusCode.Unauthorized, Send(HttpMethod.Post, "v1.0/auth/racker", json: new { RackerName = "racker", RackerPassword = "wrong", Username = "bob" }));
        }

        [Fact]
        public async Task IsAuthenticatedAndLogout()
        {
            string token = await SignIn();
            Assert.True((await Json(await Send(HttpMethod.Get, "v1.0/auth/isauthenticated", token))).GetBoolean());
            await AssertStatus(HttpStatusCode.Unauthorized, Send(HttpMethod.Get, "v1.0/auth/isauthenticated", "unknown"));
            Assert.True((await Json(await Send(HttpMethod.Post, "v1.0/auth/logout", token))).GetBoolean());
            await AssertStatus(HttpStatusCode.Unauthorized, Send(HttpMethod.Get, "v1.0/auth/isauthenticated", token));
            await AssertStatus(HttpStatusCode.Unauthorized, Send(HttpMethod.Post, "v1.0/auth/logout"));
        }
    }
}
