using Dorrevio.Net.ExternalAPIs.RSE;

namespace Dorrevio.Net.RSE
{
    public static class RSEDataAccess
    {
        /// <summary>
        /// Tells the agent to fetch its configuration again.
        /// </summary>
        public static void NotifyConfigurationChanged(string agentKey)
        {
            RSEService.Post(agentKey, "ConfigurationChanged", "{}");
        }
    }
}
