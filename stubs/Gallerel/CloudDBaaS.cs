// Stand-in for Gallerel Cloud DBaaS: the database instances of the stand-in data file, by name, with their databases.
using System.Collections.Generic;
using System.Linq;

namespace Dorrevio.Net.ExternalAPIs.Gallerel.CloudDBaaS.V1
{
    public class database
    {
        public string name { get; set; }
    }

    public class instance
    {
        public string name { get; set; }
        public List<database> databases { get; set; }
    }

    public static class CloudDBaaSApi
    {
        public static instance GetInstance(string name)
        {
            return GallerelData.Current.DatabaseInstances.FirstOrDefault(i => i.name == name);
        }
    }
}
