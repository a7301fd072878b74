/*
 * Tests for the sign-in routes: user API keys, SSO token exchange, racker sign-in on behalf of a
 * user, and token checks with logout.
 */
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
            await AssertStatus(401, Post("auth/appuser", null, new { Username = "alice", ApiKey = "wrong" }));
            // An empty username fails validation with 400, unlike an unknown user, which gets 401.
            await AssertStatus(400, Post("auth/appuser", null, new { Username = "", ApiKey = "alice-api-key-0001" }), "Username field is required");
            await AssertStatus(401, Post("auth/appuser", null, new { Username = "carol", ApiKey = "carol-api-key-0003" }));
        }

        [Fact]
        public async Task SsoTakesAnIssuedToken()
        {
            var ticket = await Json(Post("auth/sso", null, new { Token = await SignIn() }));
            // An issued token is exchanged for a ticket naming the user's account number.
            Assert.Equal("100001", ticket.GetProperty("Account").GetString());
            await AssertStatus(401, Post("auth/sso", null, new { Token = "unknown" }));
        }

        [Fact]
        public async Task RackerActsForAUser()
        {
            var ticket = await Json(Post("auth/racker", null, new { RackerName = "racker", RackerPassword = "racker-password", Username = "bob" }));
            // The racker ticket is privileged and carries the named user's account.
            Assert.True(ticket.GetProperty("IsPrivilegedUser").GetBoolean());
            Assert.Equal("100002", ticket.GetProperty("Account").GetString());
            await AssertStatus(401, Post("auth/racker", null, new { RackerName = "racker", RackerPassword = "wrong", Username = "bob" }));
        }

        [Fact]
        public async Task IsAuthenticatedAndLogout()
        {
            string token = await SignIn();
            Assert.True((await Json(Get("auth/isauthenticated", token))).GetBoolean());
            await AssertStatus(401, Get("auth/isauthenticated", "unknown"));
            // After logout the same token is refused, and logout itself needs a token.
            Assert.True((await Json(Post("auth/logout", token))).GetBoolean());
            await AssertStatus(401, Get("auth/isauthenticated", token));
            await AssertStatus(401, Post("auth/logout", null));
        }
    }
}
