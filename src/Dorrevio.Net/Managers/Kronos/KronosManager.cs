/*
 * Posts a KronosEvent to KronosService as JSON, with event types written as names by the enum's
 * converter.
 */
using System.Text.Json;
using Dorrevio.Net.ExternalAPIs.Kronos;
using Dorrevio.Net.Models.Kronos;

namespace Dorrevio.Net.Managers.Kronos
{
    public interface IKronosManager
    {
        void PostEvent(KronosEvent kronosEvent);
    }

    public class KronosManager : IKronosManager
    {
        public void PostEvent(KronosEvent kronosEvent)
        {
            KronosService.Post(JsonSerializer.Serialize(kronosEvent));
        }
    }
}
