// Stand-in for Gallerel Cloud Files: the containers made under each storage URL, kept in memory.
using System.Collections.Concurrent;

namespace Dorrevio.Net.ExternalAPIs.Gallerel.CloudFiles
{
    public static class CloudFilesApi
    {
        private static readonly ConcurrentDictionary<string, bool> containers = new();

        /// <summary>
        /// Makes the container when it doesn't exist; returns its URI.
        /// </summary>
        public static string CreateContainer(string storageUrl, string containerName)
        {
            string uri = storageUrl + "/" + containerName;
            containers.TryAdd(uri, true);
            return uri;
        }

        public static bool ContainerExists(string uri)
        {
            return containers.ContainsKey(uri);
        }
    }
}
