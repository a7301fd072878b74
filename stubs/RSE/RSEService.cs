// Stand-in for the RSE event service: a channel of events per AgentKey, with ids increasing across channels.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Dorrevio.Net.Models.RSE;

namespace Dorrevio.Net.ExternalAPIs.RSE
{
    public static class RSEService
    {
        private static readonly ConcurrentDictionary<string, List<RSEResponseEvent>> channels = new();
        private static int lastId;

        public static RSEResponseEvent Post(string agentKey, string type, string payload)
        {
            var rseEvent = new RSEResponseEvent { id = Interlocked.Increment(ref lastId), type = type, payload = payload, time = DateTime.UtcNow };
            var channel = channels.GetOrAdd(agentKey, _ => new List<RSEResponseEvent>());
            lock (channel)
            {
                channel.Add(rseEvent);
            }
            return rseEvent;
        }

        public static List<RSEResponseEvent> GetEvents(string agentKey, int sinceId)
        {
            if (!channels.TryGetValue(agentKey, out var channel))
            {
                return new List<RSEResponseEvent>();
            }
            lock (channel)
            {
                return channel.Where(e => e.id > sinceId).ToList();
            }
        }

        /// <summary>
        /// Posts a request on the agent's channel and returns the payload of the agent's answer.
        /// </summary>
        public static string Request(string agentKey, string type, string payload)
        {
            var request = Post(agentKey, type, payload);
            return Post(agentKey, type + "Response", StandInAgent.Answer(agentKey, request)).payload;
        }
    }
}
