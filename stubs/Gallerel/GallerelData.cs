// Stand-in for the Gallerel cloud: what its services know, read from the stand-in data file (stubs/gallerel.json).
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudDBaaS.V1;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudServers;

namespace Dorrevio.Net.ExternalAPIs.Gallerel
{
    public class GallerelUser
    {
        public string Username { get; set; }
        public string ApiKey { get; set; }
        public string Password { get; set; }
        public string Account { get; set; }
        public bool Enabled { get; set; }
        public List<string> Regions { get; set; }
    }

    public class GallerelRacker
    {
        public string Name { get; set; }
        public string Password { get; set; }
    }

    public class GallerelData
    {
        public static GallerelData Current { get; private set; }

        public List<GallerelUser> Users { get; set; }
        public List<GallerelRacker> Rackers { get; set; }

        /// <summary>
        /// The Cloud Files storage URLs per region; {account} stands for the user's account.
        /// </summary>
        public List<CloudFilesStorageUrl> StorageUrls { get; set; }
        public List<CloudServer> Servers { get; set; }
        public List<instance> DatabaseInstances { get; set; }

        public static void Load(string path)
        {
            Current = JsonSerializer.Deserialize<GallerelData>(File.ReadAllText(path));
        }
    }
}
