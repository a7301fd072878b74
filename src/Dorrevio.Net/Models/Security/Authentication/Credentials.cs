/*
 * Pairs a username with an API key for application users, or with an agent key for agents.
 */
namespace Dorrevio.Net.Models.Security.Authentication
{
    public class AppUserCredentials
    {
        public string Username { get; set; }
        public string ApiKey { get; set; }
    }

    public class AgentCredentials
    {
        public string Username { get; set; }
        public string AgentKey { get; set; }
    }
}
