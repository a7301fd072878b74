// Stand-in for Gallerel Cloud Servers: the servers of the stand-in data file, with their account, status and IP addresses.
using System.Collections.Generic;
using System.Linq;

namespace Dorrevio.Net.ExternalAPIs.Gallerel.CloudServers
{
    public class CloudServer
    {
        public string Id { get; set; }
        public string Account { get; set; }
        public string Status { get; set; }
        public List<string> IpAddresses { get; set; }
    }

    public static class CloudServersApi
    {
        public static CloudServer GetServer(string serverId)
        {
            return GallerelData.Current.Servers.FirstOrDefault(s => s.Id == serverId);
        }

        public static List<CloudServer> GetServers(string account)
        {
            return GallerelData.Current.Servers.Where(s => s.Account == account).ToList();
        }
    }
}
