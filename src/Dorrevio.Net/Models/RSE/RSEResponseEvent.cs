using System;

namespace Dorrevio.Net.Models.RSE
{
    /// <summary>
    /// An event on an agent's RSE channel, named as RSE names its fields.
    /// </summary>
    public class RSEResponseEvent
    {
        public int id { get; set; }
        public string type { get; set; }
        public string payload { get; set; }
        public DateTime time { get; set; }
    }

    public class RSERequestParameters
    {
        public int SinceId { get; set; }
    }
}
