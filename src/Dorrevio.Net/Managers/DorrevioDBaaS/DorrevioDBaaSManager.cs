/*
 * Lists an instance's databases, giving an empty list when the instance or its database list comes
 * back null.
 */
using System.Collections.Generic;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudDBaaS.V1;

namespace Dorrevio.Net.Managers.DorrevioDBaaS
{
    public static class DorrevioDBaaSManager
    {
        public static List<database> GetInstanceDatabases(string instanceId)
        {
            return CloudDBaaSApi.GetInstance(instanceId)?.databases ?? new List<database>();
        }
    }
}
