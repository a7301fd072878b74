// Stand-in for Gallerel Cloud Files: the containers made under each storage URL, kept in memory.
using System.Collections.Concurrent;

namespace Dorrevio.Net.ExternalAPIs.Gallerel.CloudFiles
{
    public static class CloudFilesApi
    {
        private static readonly ConcurrentDictionary<string, bool> containers = new();

        public static string CreateContainer(string storageUrl, string containerName)
        {
            string uri = storageUrl + "/" + containerName;
            containers.TryAdd(uri, true);
            return uri;
        }
    }
}
