// Stand-in for the Kronos event service: keeps and logs the events posted to it.
using System.Collections.Concurrent;
using log4net;

namespace Dorrevio.Net.ExternalAPIs.Kronos
{
    public static class KronosService
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(KronosService));

        public static readonly ConcurrentQueue<string> Events = new();

        public static void Post(string eventJson)
        {
            Events.Enqueue(eventJson);
            log.Info("Kronos event: " + eventJson);
        }
    }
}
