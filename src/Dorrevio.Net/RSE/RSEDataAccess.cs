/*
 * Tells an agent, by agent key over RSE, that its configuration changed, using an empty JSON
 * payload.
 */
using Dorrevio.Net.ExternalAPIs.RSE;

namespace Dorrevio.Net.RSE
{
    public static class RSEDataAccess
    {
        public static void NotifyConfigurationChanged(string agentKey)
        {
            RSEService.Post(agentKey, "ConfigurationChanged", "{}");
        }
    }
}
